using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using FendaTra.CardModule.CAC;
using FendaTra.CardModule.PIV;
using Subsembly.SmartCard;
using Xunit;

namespace Security.Tests
{
    /// <summary>The CAC and PIV modules against a copy of the sample card in a reader.</summary>
    public class CardModuleTests
    {
        /// <summary>
        /// 32 bytes, the card's admin key under algorithm 0C (AES-256). The 3DES card below takes
        /// its first 24 bytes.
        /// </summary>
        static readonly byte[] AdminKey = CardHex.ToByteArray("000102030405060708090A0B0C0D0E0F101112131415161718191A1B1C1D1E1F");
        /// <summary>
        /// The PIN 123456 as the card takes it: ASCII digits padded with FF to 8 bytes.
        /// 363534333231FFFF below is 654321 the same way, as the VerifyPin calls after the change
        /// show.
        /// </summary>
        static readonly byte[] Pin = CardHex.ToByteArray("313233343536FFFF");

        /// <summary>
        /// Each test names a reader of its own, as several change the card's state (PIN, retry
        /// counter, keys, stored objects).
        /// </summary>
        static PivCardEdge Piv(string reader)
        {
            PivCardEdge piv = new PivCardEdge(Readers.InsertCard(reader));
            piv.SelectCardApplication();
            return piv;
        }

        static PivCardCertificate Certificate(PivCardEdge piv, byte[] objectId)
        {
            return new PivCardCertificate(piv.GetData(objectId));
        }

        [Fact]
        public void Cac_GetData_ReadsCacObjects()
        {
            CacCardEdge cac = new CacCardEdge(Readers.InsertCard("cac-read"));
            byte[] person = cac.GetData(CAC_OBJECTID.PERSON_INSTANCE);
            Assert.Equal(new byte[] { 0x01, 0x04 }.Concat(Encoding.ASCII.GetBytes("JANE")), person.Take(6));
            Assert.NotNull(cac.GetProperties());
            Assert.NotNull(cac.GetData(CAC_OBJECTID.PERSONNEL_INSTANCE));
        }

        [Fact]
        public void Cac_PersonAndPersonnelInstances()
        {
            CacCardEdge cac = new CacCardEdge(Readers.InsertCard("cac-parse"));
            CacCardPersonInstance person = new CacCardPersonInstance(cac.GetData(CAC_OBJECTID.PERSON_INSTANCE));
            Assert.Equal("SAMPLE", person.PersonLastName);
            CacCardPersonnelInstance personnel = new CacCardPersonnelInstance(cac.GetData(CAC_OBJECTID.PERSONNEL_INSTANCE));
            Assert.Equal("GS", personnel.PayPlanCode);
        }

        [Fact]
        public void Cac_ObjectTheCardLacks()
        {
            CacCardEdge cac = new CacCardEdge(Readers.InsertCard("cac-missing"));
            Assert.False(cac.SelectApplet(new byte[] { 0xA0, 0x00, 0x00, 0x00, 0x79, 0x02, 0x99 }));
            // the CACv2 applet refuses the object select: no data of another file
            Assert.Null(cac.GetData(new byte[] { 0x02, 0x99 }));
            Assert.Equal("CAC ERROR: Internal error - error code = 0x00000001", new CacCardException(CacCardErrorCode.InternalError).ToString());
        }

        [Fact]
        public void Piv_SelectAndReadDataObjects()
        {
            PivCardEdge piv = new PivCardEdge(Readers.InsertCard("piv-read"));
            // The answer to selecting the PIV application starts with the application property
            // template tag 61.
            Assert.Equal(0x61, piv.SelectCardApplication()[0]);
            Assert.True(piv.SelectApplet(PIVC.AID));
            Assert.Equal(25, new PivCardChuid(piv.GetData(PIV_OBJECTID.CHUID)).FASCN.Length);
            Assert.Equal("10", new PivCardCapabilites(piv.GetData(PIV_OBJECTID.CARD_CAPABIILITY_CONTAINER)).RegisteredDataModelNumber);
            Assert.Equal("Jane Sample", new PivCardPrintedInformation(piv.GetData(PIV_OBJECTID.PRINTED_INFORMATION)).Name);
            Assert.NotNull(new PivCardSecurityObject(piv.GetData(PIV_OBJECTID.SECURITY_OBJECT)).SecurityObject);
            Assert.Contains("Jane Sample", Certificate(piv, PIV_OBJECTID.X509_PIV_AUTHENTICATION).X509Certificate.Subject);
            Assert.Contains("Jane Sample", Certificate(piv, PIV_OBJECTID.X509_DIGITAL_SIGNATURE).X509Certificate.Subject);
            // The sample card holds no key management certificate; Piv_Personalise writes one.
            Assert.Null(piv.GetData(PIV_OBJECTID.X509_KEY_MANAGENMENT));
        }

        [Fact]
        public void Piv_VerifyAndChangePin()
        {
            PivCardEdge piv = Piv("piv-pin");
            int tries = -1;
            Assert.True(piv.VerifyPin("123456", ref tries));
            // VERIFY with no data only asks for the state; 9000 means the PIN is verified for this
            // session.
            Assert.Equal(0x9000, piv.Verify(0x80, new byte[0]));
            Assert.True(piv.ChangeReferenceData(0x80, Pin, CardHex.ToByteArray("363534333231FFFF")));
            Assert.False(piv.VerifyPin("123456", ref tries));
            // One wrong try after the change leaves 2, so the card allows 3.
            Assert.Equal(2, tries);
            Assert.True(piv.VerifyPin("654321", ref tries));
        }

        [Fact]
        public void Pin_WrongCountsDownThenBlocks_AndWrongOldPinIsRefused()
        {
            PivCardEdge piv = Piv("piv-block");
            // A wrong old PIN in CHANGE REFERENCE DATA counts as a wrong try, as LastError shows.
            Assert.False(piv.ChangeReferenceData(0x80, CardHex.ToByteArray("393939393939FFFF"), Pin));
            Assert.Equal("Wrong PIN. You have 2 left before the PIN is blocked.", piv.LastError);
            int tries = -1;
            Assert.False(piv.VerifyPin("111111", ref tries));
            Assert.Equal(1, tries);
            // 63Cx gives the tries left in x; this third wrong PIN leaves none.
            Assert.Equal(0x63C0, piv.Verify(0x80, CardHex.ToByteArray("313131313131FFFF")));
            // 6983: the PIN is blocked, so even the right PIN is refused.
            Assert.Equal(0x6983, piv.Verify(0x80, Pin));
            // Assert.Throws passes only for exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => piv.VerifyPin("123456", ref tries));
            // Unlike the well-formed PIN above, a PIN with a non-digit or over 8 digits gives
            // false on the blocked card, not an exception.
            Assert.False(piv.VerifyPin("12a", ref tries));
            Assert.False(piv.VerifyPin("123456789", ref tries));
        }

        [Fact]
        public void Piv_SignWithTheCardsKey()
        {
            PivCardEdge piv = Piv("piv-sign");
            // 9C is the PIV digital signature key, whose certificate is read below.
            PivCardCryptoPkcs1 signer = new PivCardCryptoPkcs1(piv.cardHandle, 0x9C);
            Assert.Null(signer.Sign("job"));   // no PIN yet

            int tries = 0;
            Assert.True(piv.VerifyPin("123456", ref tries));
            X509Certificate2 cert = Certificate(piv, PIV_OBJECTID.X509_DIGITAL_SIGNATURE).X509Certificate;
            RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)cert.PublicKey.Key;

            byte[] data = Encoding.UTF8.GetBytes("print job");
            // VerifyData with SHA1 checks a PKCS#1 v1.5 signature over the SHA-1 hash, so this
            // holds only if Sign hashes and pads that way. The stream overload below must match
            // it.
            Assert.True(rsa.VerifyData(data, "SHA1", signer.Sign(data)));
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, data);
            using (FileStream stream = File.OpenRead(file))
                Assert.True(rsa.VerifyData(data, "SHA1", signer.Sign(stream)));
            byte[] textSignature = signer.Sign("print job");
            Assert.True(signer.Verify(textSignature, "print job"));
            Assert.False(signer.Verify(textSignature, "other job"));
        }

        [Fact]
        public void Piv_InternalAuthenticate()
        {
            PivCardEdge piv = Piv("piv-internal");
            PivCardCertificate auth = Certificate(piv, PIV_OBJECTID.X509_PIV_AUTHENTICATION);
            PivCardCertificate cardAuth = Certificate(piv, PIV_OBJECTID.X509_CARD_AUTHENTICATION);
            Assert.True(piv.InternalAuthenticate(0x9E, cardAuth));   // RSA 1024, no PIN needed
            Assert.False(piv.InternalAuthenticate(0x9A, auth));      // PIN not verified
            int tries = 0;
            piv.VerifyPin("123456", ref tries);
            Assert.True(piv.InternalAuthenticate(0x9A, auth));       // RSA 2048
            // a certificate whose key the card doesn't hold
            Assert.False(piv.InternalAuthenticate(0x9A, Certificate(piv, PIV_OBJECTID.X509_DIGITAL_SIGNATURE)));
        }

        [Fact]
        public void Piv_AdminKeyAuthentication()
        {
            PivCardEdge piv = Piv("piv-admin");
            Assert.False(piv.ExternalAuthenticate(0x0C, 0x9B, new byte[32]));
            Assert.True(piv.ExternalAuthenticate(0x0C, 0x9B, AdminKey));

            // a card with a 3DES admin key answers the challenge in 8 bytes
            string card = Readers.AddReaderWithCard("piv-admin-3des");
            // FromByteArray writes uppercase hex, so the key is found only if card.txt holds it in
            // uppercase. A Replace that matches nothing changes nothing, and the card keeps its
            // AES key.
            File.WriteAllText(Path.Combine(card, "card.txt"), File.ReadAllText(Path.Combine(card, "card.txt"))
                .Replace("admin-algorithm=0C", "admin-algorithm=03").Replace(CardHex.FromByteArray(AdminKey), CardHex.FromByteArray(AdminKey, 0, 24)));
            CardActivationResult result;
            CardHandle handle = Readers.WaitForCard("piv-admin-3des").AcquireCard(CardTypes.Processor, out result);
            piv = new PivCardEdge(handle);
            piv.SelectCardApplication();
            TripleDES des = TripleDES.Create();
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.None;
            des.Key = AdminKey.Take(24).ToArray();
            // GENERAL AUTHENTICATE with template 7C 02 81 00 asks for a fresh challenge. Skip(4)
            // drops the 7C and 81 tag and length bytes of the answer, leaving the 8-byte
            // challenge. That is one 3DES block, so ECB without padding gives the 8-byte response.
            Func<byte[]> respond = () => des.CreateEncryptor().TransformFinalBlock(
                handle.SendCommand(new CardCommandAPDU(0, 0x87, 0x03, 0x9B, CardHex.ToByteArray("7C028100"), 0)).GetData().Skip(4).ToArray(), 0, 8);
            byte[] response = respond();
            Assert.True(piv.SendResponseToChallenge(0x03, 0x9B, response));
            Assert.False(piv.SendResponseToChallenge(0x03, 0x9B, response));   // the challenge is used up
            Assert.Equal("ERROR: card rejected response", piv.LastError);

            // a 128-byte response reaches the card as a template it reads, so it is checked and uses up the challenge
            response = respond();
            Assert.False(piv.SendResponseToChallenge(0x03, 0x9B, new byte[128]));
            Assert.False(piv.SendResponseToChallenge(0x03, 0x9B, response));
        }

        [Fact]
        public void Piv_Personalise()
        {
            PivCardEdge piv = Piv("piv-personalise");
            PivCardCertificate cert = Certificate(piv, PIV_OBJECTID.X509_PIV_AUTHENTICATION);
            byte[] container = new PivCardCertificate(cert.CertificateData, "X509").RawData;
            byte[] value = container.Skip(4).ToArray();    // 53 82 nn nn
            Assert.False(piv.PutData(PIV_OBJECTID.X509_KEY_MANAGENMENT, value));   // admin key not authenticated
            Assert.Null(piv.GenerateKeyPair(0x9D, 0x07));

            Assert.True(piv.ExternalAuthenticate(0x0C, 0x9B, AdminKey));
            // 9D is the key management key, 07 is RSA 2048.
            byte[] publicKey = piv.GenerateKeyPair(0x9D, 0x07);
            Assert.Equal("7F49", CardHex.FromByteArray(publicKey, 0, 2));
            // 270 = 7F49 82 01 09 (5 bytes) + 81 82 01 00 and a 256-byte modulus + 82 03 and a
            // 3-byte exponent.
            Assert.Equal(270, publicKey.Length);

            // The object ID for key reference 9D must be the key management certificate's, as the
            // read-back names it by PIV_OBJECTID. PutData gets the value without its 53 82 nn nn
            // header, and GetData returns it with one.
            Assert.True(piv.PutData(piv.GetX509CertObjectId(PivCard.KEY_REFERENCE_KEY_MANAGEMENT), value));
            Assert.Equal(container, piv.GetData(PIV_OBJECTID.X509_KEY_MANAGENMENT));
            // a value of 128 to 255 bytes
            byte[] printed = new byte[200];
            // Tag 01 with a length in the 81 form that 128 to 255 needs: 3 + 197 = 200 bytes, and
            // all 197 are read back as the name.
            printed[0] = 0x01; printed[1] = 0x81; printed[2] = 197;
            Assert.True(piv.PutData(PIV_OBJECTID.PRINTED_INFORMATION, printed));
            Assert.Equal(197, new PivCardPrintedInformation(piv.GetData(PIV_OBJECTID.PRINTED_INFORMATION)).Name.Length);
            // header (5C 03 5F C1 09 53 81 F7) and value of 255 bytes together: one command
            printed = new byte[247];
            // 8 + 247 = 255, the most data a short command holds; the name gets 247 - 3 = 244
            // bytes.
            printed[0] = 0x01; printed[1] = 0x81; printed[2] = 244;
            Assert.True(piv.PutData(PIV_OBJECTID.PRINTED_INFORMATION, printed));
            Assert.Equal(244, new PivCardPrintedInformation(piv.GetData(PIV_OBJECTID.PRINTED_INFORMATION)).Name.Length);
        }
    }
}
