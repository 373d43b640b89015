/*
 * Finds the directory users a certificate can log on as, and returns each one as its UPN plus the
 * account name that secur32's TranslateName gives for it. The UPN carried in the certificate is
 * added first. Then an LDAP filter is built from altSecurityIdentities mappings for whichever
 * certificate fields are present, and the forest's global catalog is searched from the root
 * domain, adding each result's UPN. Every addition goes through one helper, which skips UPNs
 * already in the list (case-insensitive) and drops, with a warning, any UPN that cannot be
 * translated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using IxlaVio.Model;

namespace IxlaVio.Logic
{
    public static class ADCertificateLookup
    {
        private enum EXTENDED_NAME_FORMAT
        {
            NameUnknown = 0,
            NameFullyQualifiedDN = 1,
            NameSamCompatible = 2,
            NameDisplay = 3,
            NameUniqueId = 6,
            NameCanonical = 7,
            NameUserPrincipal = 8,
            NameCanonicalEx = 9,
            NameServicePrincipal = 10,
            NameDnsDomain = 12
        }

        /// <summary>
        /// Converts a name from one format to another. It returns false on failure, and because
        /// SetLastError is true, Marshal.GetLastWin32Error then holds the reason; userNameSize goes
        /// in as the buffer capacity.
        /// </summary>
        [DllImport("secur32.dll", SetLastError = true)]
        private static extern bool TranslateName(
            string accountName,
            EXTENDED_NAME_FORMAT nameFormat,
            EXTENDED_NAME_FORMAT desiredFormat,
            StringBuilder translatedName,
            ref Int32 userNameSize);

        /// <summary>
        /// Throws on a null certInfo; otherwise it returns a list that may be empty. The
        /// certificate's own UPN comes first, then directory matches in search order; when no
        /// mapping field is set, the directory is never contacted.
        /// </summary>
        public static List<UserInfo> RetrieveValidUsersForCertInfo(CertInfo certInfo)
        {
            using (new plsTrace())
            {
                if (certInfo == null)
                {
                    throw new ArgumentNullException("certInfo");
                }
                List<UserInfo> users = new List<UserInfo>();
                if (!string.IsNullOrEmpty(certInfo.UserPrincipalName))
                {
                    AddUpnUserToList(certInfo.UserPrincipalName, users);
                }

                // add users based on any certificate fields that could be used for user mapping
                List<string> clauses = new List<string>();
                if (!string.IsNullOrEmpty(certInfo.Subject))
                {
                    // Each clause is the certificate's Format, a colon, a tag and the escaped
                    // value; for a Subject of CN=A(1), this clause ends in <S>CN=A\281\29).
                    clauses.Add("(altSecurityIdentities=" + certInfo.Format + ":<S>" +
                        EscapeLdapFilterValue(certInfo.Subject) + ")");
                }
                if (!string.IsNullOrEmpty(certInfo.Issuer) &&
                    !string.IsNullOrEmpty(certInfo.Subject))
                {
                    // The issuer and subject pair, and below the issuer and serial pair, are only
                    // added when both of their fields are present.
                    clauses.Add("(altSecurityIdentities=" + certInfo.Format + ":<I>" +
                        EscapeLdapFilterValue(certInfo.Issuer) + "<S>" + EscapeLdapFilterValue(certInfo.Subject) + ")");
                }
                if (!string.IsNullOrEmpty(certInfo.Issuer) &&
                    !string.IsNullOrEmpty(certInfo.SerialNumber))
                {
                    clauses.Add("(altSecurityIdentities=" + certInfo.Format + ":<I>" +
                        EscapeLdapFilterValue(certInfo.Issuer) + "<SR>" + EscapeLdapFilterValue(certInfo.SerialNumber) + ")");
                }
                if (!string.IsNullOrEmpty(certInfo.SubjectKeyIdentifier))
                {
                    clauses.Add("(altSecurityIdentities=" + certInfo.Format + ":<SKI>" +
                        EscapeLdapFilterValue(certInfo.SubjectKeyIdentifier) + ")");
                }
                if (!string.IsNullOrEmpty(certInfo.Thumbprint))
                {
                    clauses.Add("(altSecurityIdentities=" + certInfo.Format + ":<SHA1-PUKEY>" +
                        EscapeLdapFilterValue(certInfo.Thumbprint) + ")");
                }
                if (!string.IsNullOrEmpty(certInfo.RFC822))
                {
                    clauses.Add("(altSecurityIdentities=" + certInfo.Format + ":<RFC822>" +
                        EscapeLdapFilterValue(certInfo.RFC822) + ")");
                }

                // With one clause the filter is
                // "(&(objectClass=user)(altSecurityIdentities=...))". With two or more, the
                // clauses are wrapped in "(|...)". With none there is nothing to map, so the
                // directory is not searched.
                if (clauses.Count == 0)
                {
                    return users;
                }
                string filterStr = "(&(objectClass=user)";
                if (clauses.Count > 1)
                {
                    filterStr += "(|";
                }
                foreach (string c in clauses)
                {
                    filterStr += c;
                }
                if (clauses.Count > 1)
                {
                    filterStr += ")";
                }
                filterStr += ")";

                // Locates a global catalog server for the current forest. Setting the search root
                // to the forest root domain with subtree scope and chasing all referrals lets
                // matches in any domain of the forest be found.
                using (GlobalCatalog gc = GlobalCatalog.FindOne(
                    new DirectoryContext(DirectoryContextType.Forest)))
                {
                    using (DirectoryEntry globalRoot = gc.Forest.RootDomain.GetDirectoryEntry())
                    {
                        using (DirectorySearcher ds = gc.GetDirectorySearcher())
                        {
                            ds.Filter = filterStr;

                            // Only userPrincipalName is loaded, since it is the single property
                            // the result loop reads.
                            ds.PropertiesToLoad.Add("userPrincipalName");
                            ds.ReferralChasing = ReferralChasingOption.All;
                            ds.SearchRoot = globalRoot;
                            ds.SearchScope = SearchScope.Subtree;

                            using (SearchResultCollection src = ds.FindAll())
                            {
                                foreach (SearchResult sr in src)
                                {
                                    // Only the first value is used; results with no UPN are
                                    // skipped rather than failing the search.
                                    string upn = sr.Properties["userPrincipalName"].Count > 0 ? sr.Properties["userPrincipalName"][0].ToString() : null;

                                    if (!string.IsNullOrEmpty(upn))
                                    {
                                        // A UPN found both in the certificate and through a
                                        // mapping is added once, because the helper ignores
                                        // duplicates.
                                        AddUpnUserToList(upn, users);
                                    }
                                }
                            }
                        }
                    }
                }

                return users;
            }
        }

        public static List<UserInfo> RetrieveValidUsersForCertificate(X509Certificate2 cert)
        {
            using (new plsTrace())
            {
                if (cert == null)
                {
                    throw new ArgumentNullException("cert");
                }

                // Performs the same null check as the overload it calls, then converts the
                // certificate and delegates the whole lookup.
                return ADCertificateLookup.RetrieveValidUsersForCertInfo( cert.ToCertInfo() );
            }
        }

        /// <summary>
        /// Appends to the caller's list in place. Empty UPNs and UPNs already present are ignored,
        /// so the same list can be passed repeatedly.
        /// </summary>
        private static void AddUpnUserToList(string upn, List<UserInfo> users)
        {
            using (var tl = new plsTrace())
            {
                if (string.IsNullOrEmpty(upn))
                {
                    return;
                }

                // already done -> 
                if (users.Any(ui => ui.UserPrincipalName.Equals(upn, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }

                string sAMName = null;

                // Any exception during translation is logged as a warning and that user is simply
                // left out, so one bad account does not abort the remaining directory results.
                try
                {
                    tl.Trace("Translating user '" + upn + "'...");
                    sAMName = UPN2SAM(upn);
                    tl.Debug("Username: '" + sAMName + "'");

                    UserInfo ui = new UserInfo() { UserPrincipalName = upn, sAMCompatibleName = sAMName };
                    users.Add(ui);
                }
                catch (Exception ex)
                {
                    tl.Warning("Cannot translate '" + upn + "' to sAMCompatible name: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Uses a fixed 1024-character buffer. A failed call becomes a Win32Exception built from
        /// the last error code, which the caller catches.
        /// </summary>
        private static string UPN2SAM(string upn)
        {
            StringBuilder userName = new StringBuilder(1024);
            int userNameSize = userName.Capacity;
            if (!TranslateName(upn, EXTENDED_NAME_FORMAT.NameUserPrincipal,
                EXTENDED_NAME_FORMAT.NameSamCompatible, userName, ref userNameSize))
            {
                // NOTE: userNameSize contains the required size!
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return userName.ToString();
        }

        /// <summary>
        /// Replaces backslash, asterisk, both parentheses and NUL with a backslash and their
        /// two-digit hex code, as LDAP search filters require, so values cannot change the filter's
        /// structure; for example, a*b becomes a\2ab. Null or empty input is returned unchanged,
        /// and all other characters pass through.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder escaped = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }

            return escaped.ToString();
        }
    }
}
