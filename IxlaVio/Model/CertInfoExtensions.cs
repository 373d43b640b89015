/*
 * Lets an X509Certificate2 be converted with cert.ToCertInfo(), with the same null and failure
 * behavior as FromCertificate.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;

namespace IxlaVio.Model
{
    public static class CertInfoExtensions
    {
        [DebuggerStepThrough]
        public static CertInfo ToCertInfo(this X509Certificate2 cert)
        {
            return CertInfo.FromCertificate(cert);
        }
    }
}
