/*
 * Computes an AES-CMAC tag in the SP 800-38B manner, along with a one-block variant and a
 * self-test. generateSubKeys derives two subkeys by encrypting a zero block under the key and
 * doubling the result. AES256_CMAC copies the message, pads it with iso7816Padding when it is not
 * block-aligned, and XORs the last block with the first or second subkey. It then runs AES-CBC
 * with a zero IV over the whole buffer through PivCardCryptoAes and keeps the final 16-byte block.
 * SelfTest checks the subkeys and a one-block tag against fixed vectors and throws on any
 * mismatch.
 */
using System;
using System.Security.Cryptography;
using Subsembly.SmartCard;


namespace FendaTra.CardModule.PIV
{
    //--------------------------------------------------------------
    public sealed class PivCardCrypto
    {
        //--------------------------------------------------------------
        public static bool SelfTest()
        {
            // Fixed vectors named after SP 800-38B examples: the subkeys derived from the 32-byte
            // key must match the first two, and the one-block tag of the message must match the
            // third.
            byte[] SP800_38B_EXAMPLE_2_RK = CardHex.ToByteArray("cad1ed03299eedac2e9a99808621502f");
            byte[] SP800_38B_EXAMPLE_2_K2 = CardHex.ToByteArray("95a3da06533ddb585d3533010c42a0d9");
            byte[] SP800_38B_EXAMPLE_2_T = CardHex.ToByteArray("28a7023f452e8f82bd4bf28d8c37c35c");
            byte[] SP800_38B_EXAMPLE_3_M = CardHex.ToByteArray("6bc1bee22e409f96e93d7e117393172a");
            byte[] SP800_38B_EXAMPLE_2_K = CardHex.ToByteArray("603deb1015ca71be2b73aef0857d77811f352c073b6108d72d9810a30914dff4");

            PivCardCryptoAes pivAes = new PivCardCryptoAes();

            int SIZE = 16;
            byte[] subKey1 = new byte[SIZE];
            byte[] subKey2 = new byte[SIZE];

            // generateSubKeys resizes and overwrites both arrays, so the preallocated 16-byte
            // buffers only serve as ref targets.
            generateSubKeys(SP800_38B_EXAMPLE_2_K, ref subKey1, ref subKey2);
            if (CardHex.IsEqual(subKey1, SP800_38B_EXAMPLE_2_RK) == false || CardHex.IsEqual(subKey2, SP800_38B_EXAMPLE_2_K2) == false)
            {
                throw (new Exception("ERROR: CMAC integrity: self-test for subkey generation failed."));
            }
            // MAC XORs the single 16-byte message block with the first subkey, and encrypting that
            // one block gives the tag, because CBC with a zero IV over one block is plain AES.
            byte[] mac = MAC(SP800_38B_EXAMPLE_3_M, SP800_38B_EXAMPLE_2_RK, SP800_38B_EXAMPLE_2_K2);
            byte[] t = pivAes.Encrypt(mac, SP800_38B_EXAMPLE_2_K);
            if (CardHex.IsEqual(t, SP800_38B_EXAMPLE_2_T) == false)
            {
                throw (new Exception("ERROR: CMAC integrity: self-test for CMAC calculation failed."));
            }
            // The method returns true only when both checks pass, and each failed check throws
            // instead of returning false.
            return true;
        }

        //--------------------------------------------------------------
        public static byte[] AES256_CMAC(byte[] messageToMac, byte[] aes256key)
        {
            // A null message yields null rather than a tag, but an empty array is still MACed.
            if (messageToMac == null)
            {
                return null;
            }
            // The code works on a copy because the last block is XORed in place, so the caller's
            // array stays unchanged.
            byte[] message = new byte[messageToMac.Length];
            System.Array.Copy(messageToMac, 0, message, 0, message.Length);

            int blocklenAes = 16;
            byte[] subKey1 = new byte[blocklenAes];
            byte[] subKey2 = new byte[blocklenAes];

            PivCardCryptoAes pivAes = new PivCardCryptoAes();

            generateSubKeys(aes256key, ref subKey1, ref subKey2);

            byte[] resultMac = null;
            // Example: 20 bytes gives 1 block and is unaligned, and 32 bytes gives 2 blocks and is
            // aligned. 0 bytes gives 0 blocks, which is raised to 1, and since 0 != 16 it counts
            // as unaligned and takes the padding path.
            int numMacBlocks = message.Length / blocklenAes;
            if (0 == numMacBlocks) numMacBlocks = 1;
            bool msgIsBlocklenAlligned = (message.Length == numMacBlocks * blocklenAes);

            // Last Block:
            int lastBlockStart;
            if (msgIsBlocklenAlligned)
            {//[1]: If the message block is complete (size b): K1 xor last block
                // In the aligned case the last full block is XORed with the first subkey, for
                // example bytes 16..31 of a 32-byte message.
                lastBlockStart = message.Length - blocklenAes;
                for (int index = 0; index < blocklenAes; index++)
                {
                    message[index + lastBlockStart] = (byte)(subKey1[index] ^ message[index + lastBlockStart]);
                }
                // The whole buffer is encrypted in CBC mode with a zero IV, so each block chains
                // into the next and the last ciphertext block is the tag.
                resultMac = pivAes.Encrypt(message, aes256key);
            }
            else
            {//[2]: if not complete: Pad it! pad+ xor K2 | 0x80 + (size 16 - (generated message))
                // The flag is true only for an empty message, which becomes one block of 0x80
                // followed by zeros. Otherwise a 20-byte message becomes 32 bytes with 0x80 at
                // index 20, and then bytes 16..31 are XORed with the second subkey.
                byte[] paddedMessage = iso7816Padding(message, blocklenAes, message.Length == 0);
                lastBlockStart = paddedMessage.Length - blocklenAes;
                for (int index = 0; index < blocklenAes; index++)
                {
                    paddedMessage[index + lastBlockStart] = (byte)(subKey2[index] ^ paddedMessage[index + lastBlockStart]);
                }
                resultMac = pivAes.Encrypt(paddedMessage, aes256key);
            }
            // For multi-block input only the final 16-byte ciphertext block is kept, while a
            // one-block result is already the tag.
            if (resultMac.Length > blocklenAes)
            {
                byte[] macValue = new byte[blocklenAes];
                System.Array.Copy(resultMac, resultMac.Length - blocklenAes, macValue, 0, blocklenAes);
                return macValue;
            }
            else
                return resultMac;
        }

        //--------------------------------------------------------------
        public static byte[] iso7816Padding(byte[] data, int blocklen, bool padBlocklenMultiples)
        {
            // Floor division: 20 bytes with blocklen 16 gives 1 block, aligned at 16.
            int numBlocks = (data.Length / blocklen);

            int messageBlockAlign = numBlocks * blocklen;
            // Without the flag, already aligned data comes back as the same array, not a copy, and
            // gets no 0x80 marker.
            if (!padBlocklenMultiples)
            {
                if (data.Length == messageBlockAlign) return data;
            }
            // The floor alignment never exceeds the length, so this always adds one block. 20
            // bytes become 32, and 16 bytes with the flag set become 32 with 0x80 at index 16.
            if (data.Length >= messageBlockAlign)
                numBlocks++;
            byte[] padData = new byte[blocklen * numBlocks];
            Array.Copy(data, padData, data.Length);
            // Bytes after the 0x80 marker stay zero from the allocation.
            padData[data.Length] = 0x80;
            return padData;
        }

        //--------------------------------------------------------------
        public static byte[] MAC(byte[] msg, byte[] k1, byte[] k2)
        {
            // Handles a single block only. A length that is a multiple of 16 uses just the first
            // 16 bytes with k1, and any other length must be under 16 to fit the padding buffer.
            int SIZE = 16;
            byte[] k = new byte[SIZE];

            if (msg.Length % SIZE == 0)
            {
                for (int i = 0; i < SIZE; i++)
                {
                    k[i] = (byte)(k1[i] ^ msg[i]);
                }
            }
            else
            {
                byte[] padding = new byte[SIZE];
                System.Array.Copy(msg, padding, msg.Length);
                // The short message is padded with 0x80 and zeros before being XORed with k2, and
                // the result is returned unencrypted.
                padding[msg.Length] = 0x80;

                for (int i = 0; i < SIZE; i++)
                {
                    k[i] = (byte)(k2[i] ^ padding[i]);
                }
            }
            return k;
        }

        //--------------------------------------------------------------
        public static bool generateSubKeys(byte[] secretKey, ref byte[] k1, ref byte[] k2)
        {
            PivCardCryptoAes pivAES = new PivCardCryptoAes();

            int SIZE = 16;

            Array.Resize(ref k1, SIZE);
            Array.Resize(ref k2, SIZE);

            byte[] rb = new byte[SIZE];
            byte[] subKey2 = new byte[SIZE];

            byte msb = 0x00;
            int index = 0;
            // Encrypting an all-zero block under the key gives the value L from which both subkeys
            // are derived.
            byte[] intermediateKey = pivAES.Encrypt(rb, secretKey);

            // L's top bit is saved before shifting, because the shift drops it and it decides
            // whether 0x87 is XORed in.
            msb = intermediateKey[0];
            {
                // Shifts the 16 bytes left by one bit as a big-endian number: each byte shifts
                // (the byte compound shift truncates to 8 bits) and the top bit of the next byte
                // fills its zero low bit.
                for (index = 0; index < SIZE - 1; index++)
                {
                    intermediateKey[index] <<= 1;
                    intermediateKey[index] += (byte)(((intermediateKey[index + 1] & 0x80) == 0x80) ? 1 : 0);
                }
                intermediateKey[SIZE - 1] <<= 1;
                if ((msb & 0x80) == 0x80)
                {
                    // When a 1 was shifted out, XORing 0x87 into the last byte completes the
                    // doubling, and L now holds K1 in place.
                    intermediateKey[SIZE - 1] ^= 0x87;
                }
                // K1's top bit is captured first, and K2 is then built by doubling K1 into a
                // separate buffer so that K1 stays intact.
                msb = intermediateKey[0];
                for (index = 0; index < SIZE - 1; index++)
                {
                    subKey2[index] = (byte)(intermediateKey[index] << 1);
                    subKey2[index] += (byte)(((intermediateKey[index + 1] & 0x80) == 0x80) ? 1 : 0);
                }
                subKey2[SIZE - 1] = (byte)(intermediateKey[SIZE - 1] << 1);
                if ((msb & 0x80) == 0x80)
                {
                    subKey2[SIZE - 1] ^= 0x87;
                }
            }

            System.Array.Copy(intermediateKey, k1, SIZE);
            System.Array.Copy(subKey2, k2, SIZE);
            // Returns true whenever it returns at all.
            return true;

        }

    }
}
