// Plain stand-in for the Active Directory forest: the types of System.DirectoryServices and
// System.DirectoryServices.ActiveDirectory that ADCertificateLookup calls, with only those
// members. The directory's users come from the text file that AD_DIRECTORY names, one user a
// line, fields separated by '|':
//   userPrincipalName|DOMAIN\sAMAccountName|altSecurityIdentities|altSecurityIdentities...
// Lines starting with '#' and blank lines are skipped. Every user has objectClass "user"; an
// empty first field is an account without a userPrincipalName.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType { Forest }

    public class DirectoryContext
    {
        public DirectoryContext(DirectoryContextType contextType)
        {
        }
    }

    public class GlobalCatalog : IDisposable
    {
        private readonly string m_file;

        private GlobalCatalog(string file)
        {
            m_file = file;
        }

        /// <summary>Throws when there is no forest (AD_DIRECTORY unset or its file missing), as off a domain.</summary>
        public static GlobalCatalog FindOne(DirectoryContext context)
        {
            string file = Environment.GetEnvironmentVariable("AD_DIRECTORY");
            // DirectoryServices throws ActiveDirectoryObjectNotFoundException when no global
            // catalog is found; this stub throws InvalidOperationException.
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                throw new InvalidOperationException("The computer is not joined to an Active Directory forest (AD_DIRECTORY).");
            return new GlobalCatalog(file);
        }

        public Forest Forest { get { return new Forest(); } }

        public DirectorySearcher GetDirectorySearcher()
        {
            return new DirectorySearcher(m_file);
        }

        public void Dispose()
        {
        }
    }

    public class Forest
    {
        public Domain RootDomain { get { return new Domain(); } }
    }

    public class Domain
    {
        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry();
        }
    }
}

namespace System.DirectoryServices
{
    public enum ReferralChasingOption { None, All }

    public enum SearchScope { Base, Subtree }

    public class DirectoryEntry : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class DirectorySearcher : IDisposable
    {
        private readonly string m_file;

        internal DirectorySearcher(string file)
        {
            m_file = file;
            PropertiesToLoad = new StringCollection();
        }

        public string Filter { get; set; }
        /// <summary>
        /// PropertiesToLoad is ignored: every result carries all four attributes, unlike
        /// DirectorySearcher, which loads only the listed ones.
        /// </summary>
        public StringCollection PropertiesToLoad { get; private set; }
        public ReferralChasingOption ReferralChasing { get; set; }
        public DirectoryEntry SearchRoot { get; set; }
        public SearchScope SearchScope { get; set; }

        /// <summary>The users of the directory file that the LDAP filter (and, or, not, equality) matches.</summary>
        public SearchResultCollection FindAll()
        {
            List<SearchResult> results = new List<SearchResult>();
            foreach (string line in File.ReadAllLines(m_file))
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
                    continue;
                string[] fields = line.Split('|').Select(f => f.Trim()).ToArray();
                Dictionary<string, List<string>> user = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                user["objectClass"] = new List<string> { "user" };
                user["userPrincipalName"] = fields[0].Length > 0 ? new List<string> { fields[0] } : new List<string>();
                user["sAMAccountName"] = new List<string> { fields.Length > 1 ? fields[1].Substring(fields[1].IndexOf('\\') + 1) : "" };
                user["altSecurityIdentities"] = fields.Skip(2).ToList();

                int position = 0;
                if (Matches(Filter, ref position, user))
                    results.Add(new SearchResult(user));
            }
            return new SearchResultCollection(results);
        }

        private static bool Matches(string filter, ref int pos, Dictionary<string, List<string>> user)
        {
            Expect(filter, ref pos, '(');
            bool result;
            char op = filter[pos];
            if (op == '&' || op == '|')
            {
                pos++;
                result = op == '&';
                while (filter[pos] == '(')
                {
                    bool item = Matches(filter, ref pos, user);
                    result = op == '&' ? result && item : result || item;
                }
            }
            else if (op == '!')
            {
                pos++;
                result = !Matches(filter, ref pos, user);
            }
            else
            {
                // A '*' is matched literally here, while LDAP reads it as a presence or substring
                // test.
                int equals = filter.IndexOf('=', pos);
                string attribute = filter.Substring(pos, equals - pos);
                StringBuilder value = new StringBuilder();
                for (pos = equals + 1; filter[pos] != ')'; pos++)
                {
                    if (filter[pos] == '\\')
                    {
                        value.Append((char)Convert.ToInt32(filter.Substring(pos + 1, 2), 16));
                        pos += 2;
                    }
                    else
                        value.Append(filter[pos]);
                }
                List<string> values;
                result = user.TryGetValue(attribute, out values) &&
                    values.Any(v => string.Equals(v, value.ToString(), StringComparison.OrdinalIgnoreCase));
            }
            Expect(filter, ref pos, ')');
            return result;
        }

        private static void Expect(string filter, ref int pos, char c)
        {
            if (pos >= filter.Length || filter[pos] != c)
                throw new ArgumentException("The search filter is invalid: '" + c + "' expected at " + pos);
            pos++;
        }

        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        /// <summary>
        /// Other attribute names throw KeyNotFoundException here, where ResultPropertyCollection
        /// gives an empty collection.
        /// </summary>
        internal SearchResult(Dictionary<string, List<string>> user)
        {
            Properties = user.ToDictionary(p => p.Key, p => p.Value.Cast<object>().ToList(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Each attribute's values; an attribute the user lacks has none.</summary>
        public Dictionary<string, List<object>> Properties { get; private set; }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private readonly List<SearchResult> m_results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            m_results = results;
        }

        public IEnumerator GetEnumerator()
        {
            return m_results.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
