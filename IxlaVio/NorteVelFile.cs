/*
 * Creates, stores, reads and checks the tagged text block that holds a detached signature.
 * GenerateSignatureBlock wraps each value in a [NAME]...[/NAME] line, WriteSignatureBlockToFile
 * stores the block length-prefixed with BinaryWriter, and GetSignatureBlockFromFile reads it back
 * with BinaryReader.ReadString. ExtractDataItem pulls one value out by its tag, and
 * VerifySignatureOffCard passes signature and certificate bytes to NorteVelCrypto. Failures are
 * recorded in plsError and reported as false or "".
 */
namespace IxlaVio
{
    using Subsembly.SmartCard;
    using System;
    using System.IO;


    public class NorteVelFile
    {
        /**
         * based on signature string and public key function verifies 
         * signature without accessing smart card
         */
        public Boolean VerifySignatureOffCard(string fileName, string signature, string publicKeyCertificate)
        {
            try
            {
                // Both strings are turned into bytes with CardHex.ToByteArray, and a conversion
                // exception is caught below and reported.
                byte[] sigData = CardHex.ToByteArray(signature);
                byte[] pubKeyData = CardHex.ToByteArray(publicKeyCertificate);

                NorteVelCrypto plsCrypto = new NorteVelCrypto();
                if (plsCrypto.VerifySignature(fileName, sigData, pubKeyData) == false)
                {
                    plsError.Set(PLS_ERROR.SIGNATURE_GENERATION, "Wrong signature.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                plsError.Set(PLS_ERROR.SIGNATURE_GENERATION, "VerifySignature() exception: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the text between the first strStart and the next strEnd after it, for example
        /// "ab" from "[GUID]ab[/GUID]", or "" when either tag is absent.
        /// </summary>
        private string GetBetween(string strSource, string strStart, string strEnd)
        {
            if (strSource.Contains(strStart) && strSource.Contains(strEnd))
            {
                int Start = strSource.IndexOf(strStart, 0) + strStart.Length;
                int End = strSource.IndexOf(strEnd, Start);
                return strSource.Substring(Start, End - Start);
            }
            else
            {
                return "";
            }
        }

        public string GenerateSignatureBlock(string signature, string guid, string publicSigningKey)
        {
            // Each item sits on its own line, and ExtractDataItem finds it again by its opening
            // and closing tags.
            string strBlock = String.Format("[VERSION]{0}[/VERSION]\n", NorteVel.VERSION);
            strBlock += String.Format("[API]{0}[/API]\n", NorteVel.BELRETIX);
            strBlock += String.Format("[SIGNATURE]{0}[/SIGNATURE]\n", signature);
            strBlock += String.Format("[GUID]{0}[/GUID]\n", guid);
            strBlock += String.Format("[PUBSK]{0}[/PUBSK]\n", publicSigningKey);

            return strBlock;
        }

        public string ExtractDataItem(string dataItemBlock, string itemName)
        {
            string strOpenTag = String.Format("[{0}]", itemName);
            string strCloseTag = String.Format("[/{0}]", itemName);
            string strData = GetBetween(dataItemBlock, strOpenTag, strCloseTag);

            return strData;
        }

        public bool WriteSignatureBlockToFile(string fileName, string signatureBlock)
        {
            try
            {
                // FileMode.Create overwrites an existing signature file.
                using (FileStream fs = new FileStream(fileName, FileMode.Create))
                using (BinaryWriter w = new BinaryWriter(fs))
                {
                    // Write(string) stores a length prefix before the text, so the file can only
                    // be read back with ReadString as in GetSignatureBlockFromFile.
                    w.Write(signatureBlock);
                    w.Close();
                    fs.Close();
                }
            }
            catch (Exception ex)
            {
                plsError.Set(PLS_ERROR.FILE_ACCESS, "can't create signature file " + fileName + ex.Message);
                return false;
            }
            return true;
        }


        public string GetSignatureBlockFromFile(string signatureFile)
        {
            plsError.Clear();

            string strSignatureBlock = "";

            try
            {
                using (FileStream fs = new FileStream(signatureFile, FileMode.Open))
                using (BinaryReader r = new BinaryReader(fs))
                {
                    strSignatureBlock = r.ReadString();
                    r.Close();
                    fs.Close();
                }
            }
            catch(Exception ex)
            {
                // The caller sees "" and treats it as an unreadable signature file.
                plsError.Set(PLS_ERROR.SIGNATURE_GENERATION, ex.Message);
            }

            return strSignatureBlock;
        }

    }
}
