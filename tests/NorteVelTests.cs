using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxlaVio;
using IxlaVio.Logic;
using IxlaVio.Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>The IxlaVio runtime through NorteVel's public calls, on copies of the sample card.</summary>
    public class NorteVelTests
    {
        const string InProgress = "Initializing the card. Please wait";
        const string NoCard = "There is no card inserted in the smart card reader";

        static readonly string SampleDirectory = Path.Combine(PrinterFixture.Root, "stubs", "DirectoryServices", "directory.txt");
        static readonly string AdFile = Path.GetTempFileName();

        static NorteVelTests()
        {
            File.Copy(SampleDirectory, AdFile, true);
            Environment.SetEnvironmentVariable("AD_DIRECTORY", AdFile);
            NorteVel.SetIgnoreCertificateFailures(true);
            Assert.True(NorteVel.InitializeSCard());
        }

        static JToken Reader(string name)
        {
            return JArray.Parse(NorteVel.FindReadersWithPiv()).FirstOrDefault(r => (string)r["name"] == name);
        }

        /// <summary>Waits until the runtime has finished reading the reader's card.</summary>
        static JToken WaitForReader(string name, Func<JToken, bool> condition = null)
        {
            return Readers.Until(() =>
            {
                JToken r = Reader(name);
                bool read = r != null && (string)r["error"] != InProgress && (string)r["error"] != NoCard;
                return read && (condition == null || condition(r)) ? r : null;
            });
        }

        static JToken InsertCard(string reader)
        {
            Readers.AddReaderWithCard(reader);
            Readers.WaitForCard(reader);
            return WaitForReader(reader);
        }

        static string Sign(string reader, string pin, string content, string signatureFile)
        {
            string input = Path.GetTempFileName();
            File.WriteAllText(input, content);
            return NorteVel.SignWithCard(reader, pin, input, signatureFile, false);
        }

        [Fact]
        public void CardInsertedIsReadAndListed()
        {
            int changes = 0;
            CardStatusChangedCallback callback = () => Interlocked.Increment(ref changes);
            NorteVel.RegisterCardStatusChangedCallback(callback);
            JToken reader = InsertCard("host-list");
            Assert.Equal("1122334455112341", (string)reader["card"]["guid"]);
            Assert.Equal("C=US,O=Sample Agency,CN=Jane Sample", (string)reader["card"]["pivAuthCert"]["subject"]);
            Assert.Equal("jane.sample@example.test", (string)reader["card"]["pivAuthCert"]["userPrincipalName"]);
            Assert.Equal("X509", (string)reader["card"]["signatureCert"]["format"]);
            // the directory user, found by principal name and by certificate mapping, listed once
            Assert.Equal("", (string)reader["error"]);
            Assert.Equal("EXAMPLE\\jane.sample", (string)reader["card"]["users"].Single()["sAMCompatibleName"]);
            Readers.Until(() => changes > 0 ? "" : null);

            // the card removed
            Directory.Delete(Path.Combine(Readers.Root, "host-list", "card"), true);
            int before = changes;
            Readers.Until(() => (string)Reader("host-list")["error"] == NoCard ? "" : null);
            Assert.Null((string)Reader("host-list")["card"]["guid"]);
            Readers.Until(() => changes > before ? "" : null);
            NorteVel.RegisterCardStatusChangedCallback(null);
        }

        [Fact]
        public void EventQueueDisposedBeforeItStarts()
        {
            WinSCardEventQueue queue = (WinSCardEventQueue)Activator.CreateInstance(typeof(WinSCardEventQueue), true);
            Assert.True(Task.Run(() => queue.Dispose()).Wait(10000));
        }

        [Fact]
        public void SignThenVerify()
        {
            InsertCard("host-sign");
            string signature = Path.GetTempFileName();
            string content = Path.GetTempFileName();
            File.WriteAllText(content, "print job");
            Assert.Equal("1122334455112341", NorteVel.SignWithCard("host-sign", "123456", content, signature, false));
            Assert.Equal(string.Empty, NorteVel.getLastError());

            Assert.Equal(0, NorteVel.VerifySignature(signature, content));
#pragma warning disable CS0618
            NorteVel.VerifyDetached(signature, content);
#pragma warning restore CS0618
            Assert.Equal(0, NorteVel.GetLastErrorCode());

            // the certificate in the signature file must be trusted (the sample CA is not)
            NorteVel.SetIgnoreCertificateFailures(false);
            try
            {
                Assert.Equal((int)PLS_ERROR.SIGNATURE_VERIFICATION, NorteVel.VerifySignature(signature, content));
            }
            finally
            {
                NorteVel.SetIgnoreCertificateFailures(true);
            }

            // content changed after signing
            File.AppendAllText(content, "!");
            Assert.Equal((int)PLS_ERROR.SIGNATURE_VERIFICATION, NorteVel.VerifySignature(signature, content));
            Assert.Equal("Error: SIGNATURE_VERIFICATION - Signature verification failed", NorteVel.getLastError());

            // a signature block of another version
            using (BinaryWriter w = new BinaryWriter(File.Create(signature)))
                w.Write("[VERSION]100[/VERSION]\n[SIGNATURE]00[/SIGNATURE]\n[GUID]1[/GUID]\n[PUBSK]00[/PUBSK]\n");
            Assert.Equal(1013, NorteVel.VerifySignature(signature, content));
            Assert.Equal("unsupported version", NorteVel.GetLastErrorMessage());
        }

        [Fact]
        public void SignWithCard_PinErrorsAndUnknownReader()
        {
            InsertCard("host-pin");
            string signature = Path.GetTempFileName();
            Assert.Equal("", Sign("host-pin", "111111", "job", signature));
            Assert.Equal("Error: WRONG_PIN - Wrong PIN, 2 tries remaining", NorteVel.getLastError());
            Assert.Equal("", Sign("host-pin", "12a456", "job", signature));
            Assert.Equal("Error: WRONG_PARAMETER - Pin must be numeric", NorteVel.getLastError());
            Assert.Equal("", Sign("host-pin", "123456789", "job", signature));
            Assert.Equal(PLS_ERROR.WRONG_PARAMETER, (PLS_ERROR)NorteVel.GetLastErrorCode());
            Assert.Equal("", Sign("host-pin", "+12345", "job", signature));
            Assert.Equal("PIN must have a valid PIV PIN format", NorteVel.GetLastErrorMessage());
            Assert.Equal("", Sign("host-pin", "222222", "job", signature));
            Assert.Equal("", Sign("host-pin", "333333", "job", signature));
            Assert.Equal("", Sign("host-pin", "123456", "job", signature));
            Assert.Equal("Error: CARD_LOCKED - The card is locked", NorteVel.getLastError());
            Assert.Equal("", Sign("no-such-reader", "123456", "job", signature));
            Assert.Equal("Error: NO_READER - Smart card reader is not found", NorteVel.getLastError());
        }

        [Fact]
        public void RefreshReaders()
        {
            // a reader in error: its card has no CHUID
            string card = Readers.AddReaderWithCard("host-refresh");
            string chuid = Path.Combine(card, "piv", "5FC102.bin");
            File.Move(chuid, chuid + ".away");
            Readers.WaitForCard("host-refresh");
            Assert.Equal("Unable to read the CHUID container", (string)WaitForReader("host-refresh")["error"]);

            File.Move(chuid + ".away", chuid);
            NorteVel.RefreshReadersWithPiv(true);
            Assert.Equal("1122334455112341", (string)WaitForReader("host-refresh", r => r["card"]["guid"].Type == JTokenType.String)["card"]["guid"]);

            NorteVel.RefreshReadersWithPiv(false);
            Assert.Equal("1122334455112341", (string)WaitForReader("host-refresh", r => r["card"]["guid"].Type == JTokenType.String)["card"]["guid"]);
        }

        [Fact]
        public void RefreshUserInfoFollowsTheDirectory()
        {
            InsertCard("host-users");
            try
            {
                File.WriteAllText(AdFile, "john.other@example.test|EXAMPLE\\john.other|X509:<I>C=US<S>CN=John Other\n");
                NorteVel.RefreshUserInfo("host-users");
                Assert.Equal("No AD users were found with UPN from PIV Authentication certificate", (string)Reader("host-users")["error"]);

                // one user by principal name, another only by the certificate mapping
                File.WriteAllText(AdFile, "jane.sample@example.test|EXAMPLE\\jane.sample\n" +
                    "jane.admin@example.test|EXAMPLE\\jane.admin|X509:<I>C=US,O=Sample PKI,CN=Sample PIV CA<S>C=US,O=Sample Agency,CN=Jane Sample\n");
                NorteVel.RefreshUserInfo("");
                JToken reader = Reader("host-users");
                Assert.Equal("", (string)reader["error"]);
                Assert.Equal(new[] { "EXAMPLE\\jane.sample", "EXAMPLE\\jane.admin" }, reader["card"]["users"].Select(u => (string)u["sAMCompatibleName"]));

                // an account without a principal name, mapped to the certificate, is passed over
                File.WriteAllText(AdFile, "jane.sample@example.test|EXAMPLE\\jane.sample\n" +
                    "|EXAMPLE\\nameless|X509:<I>C=US,O=Sample PKI,CN=Sample PIV CA<S>C=US,O=Sample Agency,CN=Jane Sample\n");
                NorteVel.RefreshUserInfo("host-users");
                reader = Reader("host-users");
                Assert.Equal("", (string)reader["error"]);
                Assert.Equal("EXAMPLE\\jane.sample", (string)reader["card"]["users"].Single()["sAMCompatibleName"]);

                // a certificate with nothing to map matches no account
                Assert.Empty(ADCertificateLookup.RetrieveValidUsersForCertInfo(new CertInfo()));
            }
            finally
            {
                File.Copy(SampleDirectory, AdFile, true);
            }
        }

        [Fact]
        public void LogCallbackFromTheGivenLevel()
        {
            List<int> levels = new List<int>();
            PLLogWriterCallback log = (level, message) => { lock (levels) levels.Add(level); };
            NorteVel.RegisterLogWriterCallback(log, 3);
            Sign("no-such-reader-log", "123456", "job", Path.GetTempFileName());
            NorteVel.RegisterLogWriterCallback(null, 0);
            lock (levels)
            {
                Assert.Contains(4, levels);
                Assert.DoesNotContain(levels, l => l < 3);
            }
        }

        [Fact]
        public void CertificateCheckAndVersion()
        {
            Assert.Equal(1, NorteVel.Version());
            NorteVel.SetIgnoreCertificateFailures(false);
            try
            {
                JToken reader = InsertCard("host-cert");
                Assert.Equal("PIV Authentication certificate is either not from a valid Certificate Authority, is revoked, is out of its validity period or is corrupt",
                    (string)reader["error"]);
            }
            finally
            {
                NorteVel.SetIgnoreCertificateFailures(true);
            }
        }
    }
}
