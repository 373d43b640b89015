/*
 * Wraps .NET Rijndael as AES in CBC mode with a zero IV and no padding. Encrypt calls AESEncrypt
 * and turns null-argument and cryptographic failures into a null result.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Subsembly.SmartCard;


namespace FendaTra.CardModule.PIV
{
    //--------------------------------------------------------------
    /// <summary>
    /// AES Mode Encrypt operation.
    /// </summary>
    public class PivCardCryptoAes
    {


        //--------------------------------------------------------------
        public byte[] Encrypt(byte[] data, byte[] aesKey)
        {
            byte[] finalData = null;
            try
            {
                // A null data or key array surfaces as ArgumentNullException and yields null.
                finalData = AESEncrypt(data, aesKey);
            }
            catch (System.ArgumentNullException)
            {
            }

            return finalData;
        }

        private byte[] AESEncrypt(byte[] data, byte[] aesKey)
        {
            try
            {
                System.Security.Cryptography.Rijndael RijndaelAlg = System.Security.Cryptography.Rijndael.Create();

                // With no padding, the input length must be a multiple of the 16-byte block,
                // otherwise TransformFinalBlock throws and the catch returns null.
                RijndaelAlg.Padding = System.Security.Cryptography.PaddingMode.None; //We do our own Padding

                RijndaelAlg.Mode = System.Security.Cryptography.CipherMode.CBC;

                // A zero IV makes the last output block equal the CBC-MAC of the data, which the
                // CMAC code relies on.
                byte[] initVector = new byte[16];

                ICryptoTransform transform = RijndaelAlg.CreateEncryptor(aesKey, initVector);

                byte[] encData = transform.TransformFinalBlock(data, 0, data.Length);

                if (encData == null)
                {
                    return null;
                }

                // Unpadded CBC output has the same length as its input, so any mismatch is treated
                // as a failure.
                if (encData.Length != data.Length)
                {
                    return null;
                }

                return encData;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return null;

            }

        }
    }
}
