using System;
using System.IO;
using System.Text;
using FendaTra.CardModule.CAC;
using FendaTra.CardModule.PIV;
using Subsembly.SmartCard;
using Xunit;

namespace Security.Tests
{
    public class ParsingTests
    {
        [Fact]
        public void Chuid_GivesFascnGuidAndExpiry()
        {
            PivCardChuid chuid = new PivCardChuid(TestData.Read("piv/5FC102.bin"));
            Assert.Equal(25, chuid.FASCN.Length);
            Assert.Equal("5A6D706C652D4341C0FFEE0000000001", CardHex.FromByteArray(chuid.GUID));
            Assert.Equal("20461231", Encoding.ASCII.GetString(chuid.EXP_DATE));
        }

        [Fact]
        public void CardCapabilities_NamesThePivDataModel()
        {
            PivCardCapabilites ccc = new PivCardCapabilites(TestData.Read("piv/5FC107.bin"));
            Assert.Equal("10", ccc.RegisteredDataModelNumber);
            Assert.Equal("21", ccc.CapabilityContainerVersionNumber);
            Assert.Contains("(PIV Card Application)", ccc.ToString());
        }

        [Fact]
        public void PrintedInformation_And_SecurityObject()
        {
            PivCardPrintedInformation printed = new PivCardPrintedInformation(TestData.Read("piv/5FC109.bin"));
            Assert.Equal("Jane Sample", printed.Name);
            Assert.Equal("Sample Office", printed.OrganizationAffiliation_Line2);

            PivCardSecurityObject so = new PivCardSecurityObject(TestData.Read("piv/5FC106.bin"));
            Assert.Equal(new byte[] { 0x01, 0x02 }, so.MappingOfDGtoContainerID);
            Assert.Equal(0x30, so.SecurityObject[0]);
        }

        [Fact]
        public void CertificateContainers_PlainCompressedAndBuilt()
        {
            PivCardCertificate plain = new PivCardCertificate(TestData.Read("piv/5FC105.bin"));
            Assert.Contains("CN=Jane Sample", plain.X509Certificate.Subject);

            PivCardCertificate gzipped = new PivCardCertificate(TestData.Read("piv/5FC10A.bin"));
            Assert.Equal(0x30, gzipped.CertificateData[0]);
            Assert.Contains("CN=Sample PIV CA", gzipped.X509Certificate.Issuer);

            PivCardCertificate built = new PivCardCertificate(plain.CertificateData, "X509");
            Assert.Equal(0x53, built.RawData[0]);
            Assert.Equal(plain.X509Certificate.Thumbprint, built.X509Certificate.Thumbprint);

            // an empty certificate item
            Assert.Null(new PivCardCertificate(CardHex.ToByteArray("530470007100")).CertificateData);
        }

        [Fact]
        public void CacInstances_FromTheirBytes()
        {
            CacCardPersonInstance person = new CacCardPersonInstance(TestData.Read("cac/0200.bin"));
            Assert.Equal("JANE", person.PersonFirstName);
            Assert.Equal("SAMPLE", person.PersonLastName);
            Assert.Contains("DateOfBirth: 19800101, ", person.ToString());

            CacCardPersonnelInstance personnel = new CacCardPersonnelInstance(TestData.Read("cac/0201.bin"));
            Assert.Contains("DoDContractorFunctionCode:LA1(Employee)", personnel.ToString());
            byte[] vendor = { 0x19, 0x03, (byte)'L', (byte)'A', (byte)'3' };
            Assert.Contains("(Vendor Representative)", new CacCardPersonnelInstance(vendor).ToString());
            byte[] unknown = { 0x19, 0x03, (byte)'X', (byte)'Y', (byte)'Z' };
            Assert.Contains("(Not Valid)", new CacCardPersonnelInstance(unknown).ToString());
        }

        [Fact]
        public void Crypto_SelfTestAndCmac()
        {
            Assert.True(PivCardCrypto.SelfTest());
            // SP 800-38B, AES-256 example 2 (one block)
            byte[] mac = PivCardCrypto.AES256_CMAC(
                CardHex.ToByteArray("6bc1bee22e409f96e93d7e117393172a"),
                CardHex.ToByteArray("603deb1015ca71be2b73aef0857d77811f352c073b6108d72d9810a30914dff4"));
            Assert.Equal("28A7023F452E8F82BD4BF28D8C37C35C", CardHex.FromByteArray(mac));
        }

        [Fact]
        public void Gzip_CompressThenDecompress()
        {
            string file = Path.GetTempFileName();
            byte[] data = new byte[600];
            new Random(1).NextBytes(data);
            File.WriteAllBytes(file, data);
            byte[] compressed = PivCardGzip.Compress(file);
            Assert.Equal(0x1F, compressed[0]);
            Assert.Equal(data, PivCardGzip.Decompress(compressed));
            // data that shrinks to less than half
            File.WriteAllText(file, new string('A', 2000));
            Assert.Equal(2000, PivCardGzip.Decompress(PivCardGzip.Compress(file)).Length);
            File.Delete(file);
            Assert.Null(PivCardGzip.Decompress(new byte[] { 0x30, 0, 0, 0, 0, 0, 0, 0 }));
            Assert.Null(PivCardGzip.Decompress(new byte[] { 0x1F, 0x8B }));
        }

        [Fact]
        public void EmptyOrTooShortInput_IsRejected()
        {
            Assert.Throws<ArgumentNullException>(() => new PivCardChuid(new byte[0]));
            Assert.Throws<ArgumentNullException>(() => new PivCardCapabilites(new byte[] { 0x53, 0x03, 0xF0, 0x01, 0x00 }));
            Assert.Throws<ArgumentNullException>(() => new PivCardPrintedInformation(new byte[0]));
            Assert.Throws<ArgumentNullException>(() => new PivCardSecurityObject(null));
            Assert.Throws<ArgumentNullException>(() => new PivCardCertificate(new byte[0]));
            Assert.Throws<ArgumentNullException>(() => new CacCardPersonInstance(new byte[0]));
            Assert.Throws<ArgumentNullException>(() => new CacCardPersonnelInstance(null));
            // a value running past the end of the data
            Assert.ThrowsAny<ArgumentException>(() => new PivCardChuid(new byte[] { 0x53, 0x05, 0x30, 0x09, 0x01 }));
        }
    }
}
