/*
 * Serializable summary of an X.509 certificate, built by FromCertificate and copied field by field
 * by MakeDeepCopy. RawData holds the certificate bytes but is excluded from serialization. Every
 * other value is a string. Each field in FromCertificate is read inside its own try block. A
 * failed read only logs a warning and leaves that field null, while the remaining fields are still
 * filled.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;

using Subsembly.SmartCard;

using IxlaVio.Util;

namespace IxlaVio.Model
{
    [DataContract(Name = "cert")]
    public class CertInfo : IMakeDeepCopy<CertInfo>
    {
        /// <summary>
        /// Marked IgnoreDataMember, so it is not part of the serialized data contract.
        /// </summary>
        [IgnoreDataMember]
        public byte[] RawData { get; set; }

        [DataMember(Name = "format")]
        public string Format { get; set; }

        [DataMember(Name = "subject")]
        public string Subject { get; set; }

        [DataMember(Name = "issuer")]
        public string Issuer { get; set; }

        [DataMember(Name = "subjectKeyIdentifier")]
        public string SubjectKeyIdentifier { get; set; }

        [DataMember(Name = "serialNumber")]
        public string SerialNumber { get; set; }

        [DataMember(Name = "thumbprint")]
        public string Thumbprint { get; set; }

        [DataMember(Name = "rfc822")]
        public string RFC822 { get; set; }

        [DataMember(Name = "userPrincipalName")]
        public string UserPrincipalName { get; set; }

        public CertInfo()
        {
        }

        /// <summary>
        /// RawData gets a new array so the copy does not share bytes with the source, and a null
        /// RawData stays null. The strings are immutable, so copying their references is enough.
        /// </summary>
        private CertInfo(CertInfo copyFrom)
        {
            if (copyFrom.RawData != null)
            {
                RawData = new byte[copyFrom.RawData.Length];
                Array.Copy(copyFrom.RawData, RawData, copyFrom.RawData.Length);
            }

            Format = copyFrom.Format;

            Subject = copyFrom.Subject;
            Issuer = copyFrom.Issuer;
            SubjectKeyIdentifier = copyFrom.SubjectKeyIdentifier;
            SerialNumber = copyFrom.SerialNumber;
            Thumbprint = copyFrom.Thumbprint;

            RFC822 = copyFrom.RFC822;
            UserPrincipalName = copyFrom.UserPrincipalName;
        }

        public CertInfo MakeDeepCopy()
        {
            return new CertInfo(this);
        }

        /// <summary>
        /// A null certificate throws ArgumentNullException before any field is read. Every other
        /// failure is contained per field.
        /// </summary>
        public static CertInfo FromCertificate(X509Certificate2 cert)
        {
            using (plsTrace t = new plsTrace())
            {
                if (cert == null)
                    throw new ArgumentNullException("cert");

                CertInfo certInfo = new CertInfo();

                // Raw DER data
                certInfo.RawData = cert.RawData;

                // Certificate format
                try
                {
                    certInfo.Format = cert.GetFormat();
                }
                catch (Exception certBaseEx)
                {
                    t.Warning("Unable to retrieve format: " + certBaseEx.Message);
                }

                // Falls back to "X509" both when GetFormat throws and when it returns an empty
                // value.
                if (string.IsNullOrEmpty(certInfo.Format))
                    certInfo.Format = "X509";

                // Certificate subject
                try
                {
                    // UseCommas makes commas the separators between name parts. The Replace below
                    // then compacts them, for example turning "CN=Test, O=Example" into
                    // "CN=Test,O=Example".
                    certInfo.Subject = cert.SubjectName.Decode(
                        X500DistinguishedNameFlags.DoNotUsePlusSign |
                        X500DistinguishedNameFlags.UseCommas);

                    // Remove the space after each comma separator.
                    if (!string.IsNullOrEmpty(certInfo.Subject))
                        certInfo.Subject = certInfo.Subject.Replace(", ", ",");
                }
                catch (Exception certBaseEx)
                {
                    t.Warning("Unable to retrieve subject: " + certBaseEx.Message);
                }

                // Certificate issuer
                try
                {
                    certInfo.Issuer = cert.IssuerName.Decode(
                        X500DistinguishedNameFlags.DoNotUsePlusSign |
                        X500DistinguishedNameFlags.UseCommas);

                    // Remove the space after each comma separator.
                    if (!string.IsNullOrEmpty(certInfo.Issuer))
                        certInfo.Issuer = certInfo.Issuer.Replace(", ", ",");
                }
                catch (Exception certBaseEx)
                {
                    t.Warning("Unable to retrieve issuer: " + certBaseEx.Message);
                }

                // Subject key identifier AKA KeyID, as a hex string
                try
                {
                    // WARNING:  Extension.Oid (OBJECT_IDENTIFIER yy.xx.zz) is not the same as Oid.Value (yy.xx.zz) !
                    string rfc5280_oid_value = new X509SubjectKeyIdentifierExtension().Oid.Value;
                    // The collection indexer takes the dotted OID string. The value is null when
                    // the certificate has no such extension, and the as-cast gives null for any
                    // other extension type. In both cases the field is left unset.
                    X509SubjectKeyIdentifierExtension skidExtension = cert.Extensions[rfc5280_oid_value] as X509SubjectKeyIdentifierExtension;
                    if (skidExtension != null)
                        certInfo.SubjectKeyIdentifier = skidExtension.SubjectKeyIdentifier;
                }
                catch (Exception certBaseEx)
                {
                    t.Warning("Unable to retrieve subjectKeyIdentifier: " + certBaseEx.Message);
                }

                // Certificate serial number

                // GetSerialNumber() returns the bytes in reversed order relative to the
                // certificate dump value, but this is what existing client software expects,
                // so we have to preserve it.
                try
                {
                    // GetSerialNumber gives the bytes in reverse order, least significant first.
                    // Those bytes are passed to CardHex unchanged.
                    certInfo.SerialNumber = CardHex.FromByteArray(cert.GetSerialNumber());
                }
                catch (Exception certBaseEx)
                {
                    t.Warning("Unable to retrieve serial number: " + certBaseEx.Message);
                }

                // Certificate thumbprint
                try
                {
                    // Returns uppercase hex digits.
                    certInfo.Thumbprint = cert.Thumbprint;
                }
                catch (Exception certBaseEx)
                {
                    t.Warning("Unable to retrieve SHA-1 hash: " + certBaseEx.Message);
                }

                // RFC822 mail name from X.509
                try
                {
                    // The false argument asks for the name from the subject, not the issuer. The
                    // UPN lookup below works the same way.
                    certInfo.RFC822 = cert.GetNameInfo(X509NameType.EmailName, false);
                }
                catch (Exception certBaseEx)
                {
                    t.Warning("Unable to retrieve RFC822: " + certBaseEx.Message);
                }

                // UPN name from X.509
                try
                {
                    certInfo.UserPrincipalName = cert.GetNameInfo(X509NameType.UpnName, false);
                }
                catch (Exception certBaseEx)
                {
                    t.Warning("Unable to retrieve UPN: " + certBaseEx.Message);
                }

                return certInfo;
            }
        }
    }
}
