/*
 * Signs data with an RSA-2048 key held on a PIV card, using SHA-1 and PKCS#1 v1.5 padding built on
 * the host. Each Sign overload hashes bytes, a file stream or a UTF-16 string.
 * ApplyPadding_Pkcs1_15 wraps the 20-byte hash into a 256-byte block. SignSHA1 sends that block in
 * two GENERAL AUTHENTICATE commands, fetches any remaining response with GET RESPONSE, and
 * extracts the 256-byte signature. Verify signs the text again and compares the results.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Subsembly.SmartCard;


namespace FendaTra.CardModule.PIV
{
    //--------------------------------------------------------------
    /// <summary>
    /// PKCS#1 v1.5 Sign operation.
    /// </summary>
    public class PivCardCryptoPkcs1
    {
        /// <summary>
        /// Instruction bytes for the signing command and for fetching remaining response bytes.
        /// </summary>
        private const byte INS_GENERAL_AUTHENTICATE = 0x87;
        private const byte INS_GET_RESPONSE = 0xC0;

        private CardHandle m_aCard = null;
        /// <summary>
        /// Only "SHA1" and "RSA2048" are handled, and any other hash name makes ComputeHash throw.
        /// </summary>
        private string m_hashType = "SHA1";
        private string m_algoType = "RSA2048";
        private byte m_keyReference = 0;
        /// <summary>
        /// Prefix placed between the padding and the hash. Its 15-byte length is what the padding
        /// arithmetic below depends on.
        /// </summary>
        static readonly byte[] DIGESTINFO_SHA1 = { 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2B, 0x0E, 0x03, 0x02, 0x1A, 0x05, 0x00, 0x04, 0x14 };

        private bool m_IsReady = false;

        //--------------------------------------------------------------
        public PivCardCryptoPkcs1(CardHandle aCard, byte keyReference)
        {
            // The object is always set up for SHA-1 with RSA-2048, and the key reference is passed
            // with each signing command.
            this.Initialize("RSA2048", "SHA1");
            m_keyReference = keyReference;
            m_aCard = aCard;
        }

        //--------------------------------------------------------------
        private bool Initialize(string algoType, string hashType)
        {
            // Unrecognised names leave the previous field values in place, yet the object is still
            // marked ready.
            m_IsReady = false;

            switch (hashType)
            {
                case "SHA1":
                    m_hashType = hashType;
                    break;

            }
            switch (algoType)
            {
                case "RSA2048":
                    m_algoType = algoType;
                    break;

            }
            m_IsReady = true;
            return m_IsReady;
        }

        //--------------------------------------------------------------
        private byte[] ComputeHash(byte[] data)
        {
            byte[] hash = null;
            switch (m_hashType)
            {
                case "SHA1":
                    using (SHA1 sha1 = new SHA1CryptoServiceProvider())
                    {
                        hash = sha1.ComputeHash(data);
                    }
                    break;
                default:
                    throw (new Exception("ERROR: not implemented. Unknown hash type " + m_hashType));

            }
            return hash;
        }

        //--------------------------------------------------------------
        private byte[] ComputeHash(FileStream stream)
        {
            byte[] hash = null;
            if (stream == null)
            {
                return null;
            }
            switch (m_hashType)
            {
                case "SHA1":
                    using (SHA1 sha1 = new SHA1CryptoServiceProvider())
                    {
                        hash = sha1.ComputeHash(stream);
                    }
                    break;
                default:
                    throw (new Exception("ERROR: not implemented. Unknown hash type " + m_hashType));
            }
            return hash;
        }

        //--------------------------------------------------------------
        private byte[] ComputeHash(string text)
        {
            byte[] hash = null;
            switch (m_hashType)
            {
                case "SHA1":
                    using (SHA1 sha1 = new SHA1CryptoServiceProvider())
                    {
                        // UnicodeEncoding produces UTF-16 little-endian bytes without a byte-order
                        // mark, so a signature over text covers those bytes.
                        UnicodeEncoding encoder = new UnicodeEncoding();
                        byte[] data = encoder.GetBytes(text);
                        hash = sha1.ComputeHash(data);
                    }
                    break;
                default:
                    throw (new Exception("ERROR: not implemented. Unknown hash type " + m_hashType));
            }
            return hash;
        }

        //--------------------------------------------------------------
        //Pad rule (item 9.2 in #NIST 800-78-3 section)
        private byte[] ApplyPadding_Pkcs1_15(byte[] hash)
        {
            // Only a 20-byte SHA-1 hash is accepted. Anything else gives null, which SignSHA1
            // turns into a null signature.
            if (hash == null || hash.Length != 20)
            {
                return null;
            }

            //Add the pad to the SHA1 hashed data
            byte[] finalData = new byte[256];

            // Filling with 0xFF first means the padding run needs no separate loop.
            for (int index = 0; index < finalData.Length; index++)
            {
                finalData[index] = 0xFF;
            }

            int cursor = 0;

            finalData[cursor++] = 0x00;
            finalData[cursor++] = 0x01;

            // Skips the 0xFF run: 0xFD is 253, and subtracting 15 prefix and 20 hash bytes leaves
            // 218, so the cursor moves from 2 to 220.
            cursor += 0xFD - (DIGESTINFO_SHA1.Length + hash.Length);

            // The 0x00 separator lands at index 220, the prefix at 221..235 and the hash at
            // 236..255, which fills the 256-byte block.
            finalData[cursor++] = 0x00;

            Array.Copy(DIGESTINFO_SHA1, 0, finalData, cursor, DIGESTINFO_SHA1.Length);

            cursor += DIGESTINFO_SHA1.Length;

            Array.Copy(hash, 0, finalData, cursor, hash.Length);

            return finalData;
        }

        //--------------------------------------------------------------
        public byte[] Sign(FileStream stream)
        {
            byte[] hash = ComputeHash(stream);
            byte[] signature = SignSHA1(hash);
            return signature;
        }

        //--------------------------------------------------------------
        public byte[] Sign(byte[] data)
        {
            byte[] hash = ComputeHash(data);
            byte[] signature = SignSHA1( hash);
            return signature;
        }

        //--------------------------------------------------------------
        public byte[] Sign(string text)
        {
            byte[] hash = ComputeHash(text);
            byte[] signature = SignSHA1(hash);
            return signature;
        }

        //--------------------------------------------------------------
        public bool Verify(byte[] signature, string text)
        {
            // An RSA-2048 signature is 256 bytes, so any other length fails at once.
            if (signature == null || signature.Length != 256)
            {
                return false;
            }
            if (text == null || text.Length == 0)
            {
                return false;
            }
            // Verification works by re-signing on the card, so the card and key must be present.
            // PKCS#1 v1.5 signatures are deterministic, so the same key and text give the same
            // bytes.
            byte[] textSignature = Sign(text);
            if (!CardHex.IsEqual(textSignature, signature))
            {
                return false;
            }
            return true;
        }

        //--------------------------------------------------------------
        private byte[] SignSHA1( byte[] hash)
        {
            byte[] result = null;

            // A null or wrong-size hash makes the padding step return null, so this check already
            // covers the one below it.
            byte[] final_hash = ApplyPadding_Pkcs1_15(hash);
            if (final_hash == null || final_hash.Length != 256)
            {
                return null;
            }
            if (hash == null || hash.Length != 20)
            {
                return null;
            }

            byte localChunkSize = 0;
            // The template length 0x106 (262) covers the empty response tag (2 bytes), the
            // challenge tag with its 3-byte length (4 bytes), and the 256-byte challenge itself,
            // which is 0x100.
            byte[] templateLength = { 0x82, 0x01, 0x06 };
            byte[] challengeLength = { 0x82, 0x01, 0x00 };

            byte[] generalAuthenticateCommandData = {
                 0x7c,              // Dynamic Authentication Template
                 0x00,    
                 0x00,    
                 0x00,    

                 0x82,              // Response template (tag 82), Cryptogram
                 0x00,              // Empty: request the response.

                 0x81,              // Challenge, Tag 81, variable length.
                 0x00,              // Length, set below.
                 0x00,              // Length, set below.
                 0x00,              // Length, set below.
            };
            // The 256-byte block is split into two 128-byte chunks because a short command carries
            // at most 255 data bytes.
            localChunkSize = 0x80;
            generalAuthenticateCommandData[1] = templateLength[0];
            generalAuthenticateCommandData[2] = templateLength[1];
            generalAuthenticateCommandData[3] = templateLength[2];

            generalAuthenticateCommandData[7] = challengeLength[0];
            generalAuthenticateCommandData[8] = challengeLength[1];
            generalAuthenticateCommandData[9] = challengeLength[2];

            // The chaining command carries the 10-byte template header plus the first 128 padded
            // bytes, 138 bytes in all.
            CardCommandAPDU apduComputeSignature = new CardCommandAPDU(PIVC.CLA_CHAINING, INS_GENERAL_AUTHENTICATE, PIVC.ALGOID_RSA2048,
                 m_keyReference, //key reference
                 generalAuthenticateCommandData);
            apduComputeSignature.AppendData(final_hash, 0, localChunkSize);

            CardResponseAPDU apduComputeSignatureResponse = m_aCard.SendCommand(apduComputeSignature);

            if (!apduComputeSignatureResponse.IsSuccessful)
            {
                return null;

            }
            byte[] data;
            data = new byte[0x80];
            // The remaining 128 bytes, from offset 128, go in the final command, which asks for up
            // to 256 response bytes.
            Array.Copy(final_hash, localChunkSize, data, 0, 0x80);

            CardCommandAPDU apduComputeSignature2 = new CardCommandAPDU(PIVC.CLA, INS_GENERAL_AUTHENTICATE, PIVC.ALGOID_RSA2048,
                 m_keyReference, //key reference
                 data,
                 0x100);

            apduComputeSignatureResponse = m_aCard.SendCommand(apduComputeSignature2);

            if (!apduComputeSignatureResponse.IsSuccessful)
            {
                return null;
            }

            byte[] aData = apduComputeSignatureResponse.GetData();

            // SW1 0x61 means more data is waiting, and SW2 gives its length. GET RESPONSE fetches
            // that data and it is appended after the first part.
            if (apduComputeSignatureResponse.SW1 == 0x61)
            {
                int arg = apduComputeSignatureResponse.SW2;
                CardCommandAPDU cmd = new CardCommandAPDU(PIVC.CLA, INS_GET_RESPONSE, 0x00, 0x00, arg);
                CardResponseAPDU aResAPDU = m_aCard.SendCommand(cmd);

                if (aResAPDU.IsSuccessful)
                {
                    byte[] bData = aResAPDU.GetData();
                    Array.Resize(ref aData, aData.Length + bData.Length);
                    Array.Copy(bData, 0, aData, aData.Length - bData.Length, bData.Length);
                }
            }
            // The first 8 response bytes are the headers in front of the signature, so the 256
            // bytes after them are copied out.
            Array.Resize(ref result, 256);
            Array.Copy(aData, 8, result, 0, 256);
            return result;
        }
        /// <summary>
        /// Set by Initialize, which the constructor runs with fixed names, so it is true for every
        /// constructed instance.
        /// </summary>
        public bool IsReady
        {
            get
            {
                return m_IsReady;
            }
        }
    }
}
