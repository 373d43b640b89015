using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using Subsembly.SmartCard;
using System.IO;

namespace FendaTra.CardModule.PIV
{
    /// <summary>
    /// Class definitions for the PIVcardModule access to the (optionally GZIP compressed)
    /// X.509 certificate
    /// </summary>
    public class PivCardCertificate
    {
        /// <summary>
        /// Reads the whole content of a file into a byte array.
        /// </summary>
        /// <param name="fileName">Path of the file to read.</param>
        internal static byte[] ReadFile(string fileName)
        {
            // The file is opened read-only; FileMode.Open throws if it does not exist.
            FileStream f = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            int size = (int)f.Length;
            byte[] data = new byte[size];
            size = f.Read(data, 0, size);
            f.Close();
            return data;
        }

        /// <summary>
        /// Constructor for the PivCardCertificate class for accessing a certificate object on the 
        /// PIV card by converting it to a X.509 certificate.
        /// </summary>
        /// <param name="certificateData">Byte array containing the X.509 certificate data.</param>
        public PivCardCertificate(byte[] certificateData, string mode = "CONTAINER")
        {
            // Mode "X509" expects a bare DER certificate and wraps it into a 0x53 container first.
            // "CONTAINER" and any other string, null included, take the data as an already wrapped
            // container.
            bool result = true;
            switch (mode)
            {
                case "CONTAINER":
                    result = _certFromCardContainer(certificateData);
                    break;
                case "X509":
                    // In X509 mode, RawData ends up holding the generated container, so callers
                    // see the same layout in both modes.
                    m_vbRawContainerData = X509ToPivContainer(certificateData);
                    result = _certFromCardContainer(m_vbRawContainerData);
                    break;
                default:
                    result = _certFromCardContainer(certificateData);
                    break;
            }
            if (!result)
            {
                throw new Exception("invalid certificate data");
            }
        }

        private bool _certFromCardContainer(byte[] rawX509CertContainerData)
        {
            int start = 0; // Parsing the data 
            int length = 0; // Length of parsed output

            if (rawX509CertContainerData == null || rawX509CertContainerData.Length == 0)
            {
                throw new ArgumentNullException("X509 data", "The data passed into this class must be non-zero");
            }
            length = rawX509CertContainerData.Length;

            CardDataObject cardDataOuter = CardDataObject.Parse(rawX509CertContainerData, ref start, ref length, CardDataObjectEncoding.BER);

            // This uses the same header skip as the other PIV containers: the outer object is
            // taken to end at the last byte of the array.
            start = rawX509CertContainerData.Length - cardDataOuter.Length;
            length = cardDataOuter.Length;

            /** go through the document and pull out items and values */
            while (start < rawX509CertContainerData.Length)
            {

                CardDataObject cardData = null;

                // clear the constructed bit (0x20) of the tag for parsing reasons
                byte tmp = rawX509CertContainerData[start];
                int saveIndex = start;

                // Tags 0x70, 0x71 and 0x72 all have bit 0x20 set and parse as 0x50, 0x51 and 0x52.
                // The original byte is put back into Tag below so the switch matches the PIV
                // values.
                rawX509CertContainerData[start] &= 0xDF;

                // parse the PIV data object
                cardData = CardDataObject.Parse(rawX509CertContainerData, ref start, ref length, CardDataObjectEncoding.BER);
                cardData.Tag = tmp;
                rawX509CertContainerData[saveIndex] = tmp;

                switch (cardData.Tag)
                {
                    case (int)PIV_TAG.CERTIFICATE:
                        // CertificateData ends up holding the decompressed bytes when GZIP is
                        // detected, otherwise the bytes as stored.
                        if (cardData.Length > 0)
                            m_vbDataItem_X509 = cardData.Value;

                        // Check to see if its GZIP compressed.
                        if (cardData.Length > 0 && cardData.Value[0] == 0x1F)
                        {
                            // 0x1F is the first byte of a GZIP header, while a DER certificate
                            // starts with 0x30, so one byte is enough to tell them apart.
                            m_vbDataItem_X509 = PivCardGzip.Decompress(cardData.Value);
                        }
                        else if (cardData.Length > 0)
                        {
                            m_vbDataItem_X509 = cardData.Value;
                        }
                        
                        // The certificate is made only when bytes are available. Without a 0x70 item,
                        // or with an empty one, the certificate object stays empty but is never null.
                        if (m_vbDataItem_X509 != null)
                        {
                            m_X509Certificate = new X509Certificate2(m_vbDataItem_X509);
                        }
                        break;
                    case (int)PIV_TAG.CERTIFICATE_INFO:
                        if (cardData.Length > 0)
                            m_vbDataItem_CertInfo = cardData.Value;
                        break;
                    case (int)PIV_TAG.MSCUID:
                        if (cardData.Length > 0)
                            m_vbDataItem_MSCUID = cardData.Value;
                        break;
                    case (int)PIV_TAG.ERROR_DETECTION_CODE:
                        break;

                }
                if (cardData.Length > 0)
                {
                    // do nothing for now, the tags have already been parsed
                }
                else
                {
                    if (cardData.Tag == 0xFE || cardData.Tag == 0x3D)
                    {
                        // eat up 254's and 61's 
                    }
                    else
                    {
                    }
                }
            }
            // The caller's array is kept by reference, with every masked tag byte already
            // restored.
            m_vbRawContainerData = rawX509CertContainerData;

            return true;
        }
        /// <summary>
        /// Returns the X.509 certificate in format of X509Certificate2.
        /// </summary>
        public X509Certificate2 X509Certificate
        {
            get { return m_X509Certificate; }
        }

        /// <summary>
        /// Returns the raw certificate data in tag 0x70 format 
        /// </summary>
        public byte[] CertificateData
        {
            get
            {
                // This holds the decompressed DER bytes, not the bytes as stored in the container.
                return m_vbDataItem_X509;
            }
        }

        /// <summary>
        /// Returns the raw certificate data in tag 0x53 container format 
        /// </summary>
        public byte[] RawData
        {
            get
            {
                return m_vbRawContainerData;
            }
        }

        /// <summary>
        /// Returns the certificate info data of tag 0x71 
        /// </summary>
        public byte[] CertInfo
        {
            get
            {
                return m_vbDataItem_CertInfo;
            }
        }

        /// <summary>
        /// This is null when the container had no 0x72 item or that item was empty.
        /// </summary>
        public byte[] MSCUID
        {
            get
            {
                return m_vbDataItem_MSCUID;
            }
        }

        /// <summary>
        /// Converts the certificate data to a tracing string containing all available fields.
        /// </summary>
        /// <returns>Returns a string containing information about the X509 Certificate.</returns>
        public override string ToString()
        {
            StringBuilder s = new StringBuilder(1000);
            s.Append("X509 Cert  ");

            if (m_X509Certificate != null && m_vbDataItem_X509 != null)
            {
                s.Append("X509 Certificate (excerpt):\n");
                s.Append("Subject:           " + m_X509Certificate.Subject + "\n");
                s.Append("Issuer:            " + m_X509Certificate.Issuer + "\n");
                s.Append("Version:           " + m_X509Certificate.Version + "\n");
                s.Append("NotBefore:         " + m_X509Certificate.NotBefore + "\n");
                s.Append("NotAfter:          " + m_X509Certificate.NotAfter + "\n");
                s.Append("Thumbprint:        " + m_X509Certificate.Thumbprint + "\n");
                s.Append("Serial Number:     " + m_X509Certificate.SerialNumber + "\n");
                // This is the friendly name of the public key algorithm, not the certificate's
                // FriendlyName property.
                s.Append("Friendly Name:     " + m_X509Certificate.PublicKey.Oid.FriendlyName + "\n");
                s.Remove(s.Length - 1, 1); // Remove last hard-return to avoid trace output blank line.
                return s.ToString();
            }
            else return "";

        } // End of ToString()

        #region PIV_CARD_PRIVATE_METHODS
        // Private field definitions
        private byte[] X509ToPivContainer(byte[] rawX509Cert)
        {
            // The container built here is 0x53 { 0x70 certificate, 0x71 holding a single 0x00
            // byte, 0xFE empty }. The certificate goes in unchanged, so it must not already be
            // GZIP data.
            CardDataObject tag_x509 = new CardDataObject((byte)PIV_TAG.CERTIFICATE, rawX509Cert);
            byte[] certInfoData = new byte[1] { 0x00 };
            CardDataObject tag_certinfo = new CardDataObject((byte)PIV_TAG.CERTIFICATE_INFO, certInfoData);
            CardDataObject tag_error = new CardDataObject((byte)PIV_TAG.ERROR_DETECTION_CODE);

            CardDataObjectList tag_list = new CardDataObjectList();
            tag_list.Add(tag_x509);
            tag_list.Add(tag_certinfo);
            tag_list.Add(tag_error);

            CardDataObject tag_53 = new CardDataObject((byte)PIV_TAG.CONTAINER_DATA, tag_list.Generate(CardDataObjectEncoding.BER));

            return tag_53.Generate(CardDataObjectEncoding.BER);
        }
        // PIV_CERTIFICATE - The X.509 Certificate in a vendor specific
        //      - container format with optional compression
        private X509Certificate2 m_X509Certificate = new X509Certificate2();
        // For raw data access (non-zipped)
        private byte[] m_vbDataItem_X509 = null;
        // Also called the "cert info" indicates how to access the cert
        private byte[] m_vbDataItem_CertInfo = null;
        // Apparently MSCUID is specific to the Microsoft PIV BaseCSP
        private byte[] m_vbDataItem_MSCUID = null;
        private byte[] m_vbRawContainerData = null;

        #endregion
    } // End of the PivCardCertificate class definition
} // End of the FendaTra namespace
