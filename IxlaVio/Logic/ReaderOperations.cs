using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using Subsembly.SmartCard;
using FendaTra.CardModule.PIV;

using IxlaVio.Model;

namespace IxlaVio.Logic
{
    /// <summary>
    /// The card operations on one reader's card: PIV applet, transaction, PIN, signing and the
    /// card's details. Every failure is a plsException with its PLS_ERROR code.
    /// </summary>
    public class ReaderOperations : IDisposable
    {
        private readonly CardTerminalSlot _slot;
        private readonly CardInfo _card;
        private readonly CancellationToken _token;
        private readonly CardHandle _handle;
        private readonly PivCardEdge _piv;
        private bool _inTransaction;

        /// <summary>
        /// Without a CardInfo, SignFile reads the signature certificate from the card instead of
        /// reusing one.
        /// </summary>
        public ReaderOperations(CardTerminalSlot slot, CancellationToken token) : this(slot, null, token)
        {
        }

        public ReaderOperations(CardTerminalSlot slot, CardInfo card, CancellationToken token)
        {
            using (plsTrace t = new plsTrace())
            {
                _slot = slot;
                _card = card;
                _token = token;

                CardActivationResult result = CardActivationResult.UnPowered;
                // Runs CARD_NOT_READY_RETRIES + 1 attempts and sleeps 100 ms after each failed
                // one, including the last. With the constant at 2, that is 3 attempts and up to
                // 300 ms of waiting.
                for (int i = 0; i <= NorteVel.CARD_NOT_READY_RETRIES; i++)
                {
                    _handle = slot.AcquireCard(CardTypes.Memory | CardTypes.Processor, out result);
                    // InUse ends the loop at once and is not retried. The switch below turns it
                    // into NO_CONNECTION.
                    if (result == CardActivationResult.Success || result == CardActivationResult.InUse)
                        break;
                    t.Debug("Card not ready (" + result + "), retrying...");
                    _token.ThrowIfCancellationRequested();
                    Thread.Sleep(100);
                }
                switch (result)
                {
                    case CardActivationResult.Success:
                        break;
                    case CardActivationResult.InUse:
                        throw new plsException(PLS_ERROR.NO_CONNECTION, Properties.Resources.IDS_CARD_IN_USE);
                    case CardActivationResult.Unresponsive:
                        throw new plsException(PLS_ERROR.NO_CONNECTION, Properties.Resources.IDS_UNRESPONSIVE_CARD);
                    default:
                        throw new plsException(PLS_ERROR.NO_CONNECTION, Properties.Resources.IDS_CANNOT_POWER_UP_CARD);
                }

                byte[] atr = _handle.GetATR();
                // A card that powers up but returns no ATR is rejected as WRONG_CARD before any
                // PIV command is sent.
                if (atr == null || atr.Length == 0)
                    throw new plsException(PLS_ERROR.WRONG_CARD, Properties.Resources.IDS_INVALID_ATR_RESPONSE);
                t.Debug("ATR: " + CardHex.FromByteArray(atr));

                _piv = new PivCardEdge(_handle);
            }
        }

        public void Dispose()
        {
            EndTransaction();
            _handle.Disconnect();
        }

        public void SelectPivApplet(bool reset)
        {
            bool selected;
            // Any failure while resetting or selecting becomes WRONG_CARD. A select that runs but
            // returns false gets the unknown card type message instead.
            try
            {
                // A reset before the select drops any applet selection and PIN state left on the
                // card.
                if (reset)
                    _handle.Reset();
                selected = _piv.SelectApplet(PIVC.AID);
            }
            catch (Exception ex)
            {
                plsDebug.Error("SelectApplet failed: " + ex.Message);
                throw new plsException(PLS_ERROR.WRONG_CARD, Properties.Resources.IDS_CANNOT_SELECT_PIV_APPLET);
            }
            if (!selected)
                throw new plsException(PLS_ERROR.WRONG_CARD, Properties.Resources.IDS_UNKNOWN_CARD_TYPE);
        }

        /// <summary>Waits up to NorteVel.TRANSACTION_WAIT_TIMEOUT milliseconds for exclusive access.</summary>
        public void BeginTransaction()
        {
            DateTime end = DateTime.Now.AddMilliseconds(NorteVel.TRANSACTION_WAIT_TIMEOUT);
            // Polls every 50 ms. The cancellation check comes before the timeout check, so a
            // cancelled token ends the wait with OperationCanceledException, not IDS_CARD_IN_USE.
            while (_slot.BeginTransaction() != CardTransactionResult.Success)
            {
                _token.ThrowIfCancellationRequested();
                if (DateTime.Now >= end)
                    throw new plsException(PLS_ERROR.NO_CONNECTION, Properties.Resources.IDS_CARD_IN_USE);
                Thread.Sleep(50);
            }
            _inTransaction = true;
        }

        public void EndTransaction()
        {
            if (_inTransaction)
            {
                _slot.EndTransaction();
                _inTransaction = false;
            }
        }

        /// <summary>A PIN of at most 8 digits, FF-padded to 8 bytes, verified against key reference 80.</summary>
        public void VerifyPIN(string pin)
        {
            // The checks run in this order: null, length, numeric, then each character as a digit.
            // An empty PIN fails TryParse. TryParse accepts a sign or surrounding spaces, such as
            // "-12", which the digit loop then rejects. Eight digits top out at 99999999, so
            // overflow never rejects a valid PIN.
            if (pin == null)
                throw new plsException(PLS_ERROR.WRONG_PARAMETER, Properties.Resources.IDS_PIN_CANNOT_BE_NULL);
            if (pin.Length > 8)
                throw new plsException(PLS_ERROR.WRONG_PARAMETER, Properties.Resources.IDS_WRONG_PIN_LENGTH);
            int number;
            if (!Int32.TryParse(pin, out number))
                throw new plsException(PLS_ERROR.WRONG_PARAMETER, Properties.Resources.IDS_PIN_MUST_BE_NUMERIC);

            byte[] pinData = CardHex.ToByteArray("FFFFFFFFFFFFFFFF");
            for (int i = 0; i < pin.Length; i++)
            {
                if (pin[i] < '0' || pin[i] > '9')
                    throw new plsException(PLS_ERROR.WRONG_PARAMETER, Properties.Resources.IDS_INVALID_PIN_FORMAT);
                // Each digit is stored as its ASCII code, so "1234" becomes 31 32 33 34 FF FF FF
                // FF.
                pinData[i] = Convert.ToByte(pin[i]);
            }

            CardResponseAPDU resp = _handle.SendCommand(new CardCommandAPDU(PIVC.CLA, 0x20, 0x00, 0x80, pinData));
            // 63Cx carries the remaining tries in its low nibble, so 0x63C2 means two tries are
            // left.
            if ((resp.SW & 0xFFF0) == 0x63C0)
                throw new plsException(PLS_ERROR.WRONG_PIN, string.Format(Properties.Resources.IDS_FMT_WRONG_PIN, resp.SW2 & 0xF));
            if (resp.SW == 0x6983)
                throw new plsException(PLS_ERROR.CARD_LOCKED, Properties.Resources.IDS_CARD_LOCKED);
            if (resp.SW != 0x9000)
                throw new plsException(PLS_ERROR.GENERAL_ERROR, string.Format(Properties.Resources.IDS_FMT_UNEXPECTED_CARD_RESPONSE, resp.SW.ToString("X4")));
        }

        /// <summary>Signs the file with the Digital Signature key (9C) and checks the signature against its certificate.</summary>
        /// <returns>The signature as hex</returns>
        public string SignFile(string path)
        {
            PivCardCryptoPkcs1 crypto = new PivCardCryptoPkcs1(_handle, PIVC.KEYTYPE_DIGITAL_SIGNATURE);
            if (!crypto.IsReady)
                throw new plsException(PLS_ERROR.SIGNATURE_GENERATION, Properties.Resources.IDS_CANNOT_ACCESS_PIV_CRYPTO);

            byte[] signature;
            using (FileStream file = File.OpenRead(path))
                signature = crypto.Sign(file);
            if (signature == null)
                throw new plsException(PLS_ERROR.SIGNATURE_GENERATION, Properties.Resources.IDS_PIV_SIGNER_FAILED);

            // Cancellation is checked only after the card has signed.
            _token.ThrowIfCancellationRequested();
            // A certificate read from the card here goes through the same chain check as in
            // GetCardInfo, unless IGNORE_CERTIFICATE_FAILURES is set.
            byte[] certificate = (_card != null && _card.SignatureCert.RawData != null)
                ? _card.SignatureCert.RawData
                : ReadCertificate(PIV_OBJECTID.X509_DIGITAL_SIGNATURE, false).RawData;
            if (!new NorteVelCrypto().VerifySignature(path, signature, certificate))
                throw new plsException(PLS_ERROR.SIGNATURE_VERIFICATION, plsError.GetMessage());

            return CardHex.FromByteArray(signature);
        }

        public CardInfo GetCardInfo()
        {
            CardInfo info = new CardInfo();
            SelectPivApplet(false);
            info.Guid = GetGuid();
            _token.ThrowIfCancellationRequested();
            // The PIV Authentication certificate is read first. If that read fails, the signature
            // certificate is never read.
            info.PivAuthCert = ReadCertificate(PIV_OBJECTID.X509_PIV_AUTHENTICATION, true).ToCertInfo();
            _token.ThrowIfCancellationRequested();
            info.SignatureCert = ReadCertificate(PIV_OBJECTID.X509_DIGITAL_SIGNATURE, false).ToCertInfo();
            return info;
        }

        public static List<UserInfo> RetrieveUserInfo(CertInfo certInfo, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            List<UserInfo> users = ADCertificateLookup.RetrieveValidUsersForCertInfo(certInfo);
            if (users.Count == 0)
                throw new plsException(PLS_ERROR.NO_AD_USER, Properties.Resources.IDS_NO_AD_USERS_FOR_PIV_AUTH_CERT);
            return users;
        }

        /// <summary>The 16 digits (PI, OC, OI and POA) of the FASC-N in the CHUID.</summary>
        private string GetGuid()
        {
            byte[] bytes = _piv.GetData(PIV_OBJECTID.CHUID);
            if (bytes == null)
                throw new plsException(PLS_ERROR.WRONG_CARD_DATA, Properties.Resources.IDS_NO_CHUID);
            // A container holding only its tag and a zero length counts as an empty CHUID.
            if (bytes.Length == 2 && bytes[0] == (byte)PIV_TAG.CONTAINER_DATA && bytes[1] == 0x00)
                throw new plsException(PLS_ERROR.WRONG_CARD_DATA, Properties.Resources.IDS_EMPTY_CHUID_CONTAINER);

            byte[] fascn = new PivCardChuid(bytes).FASCN;
            // 25 bytes are 200 bits, which is the 40 characters of 5 bits decoded below.
            if (fascn == null || fascn.Length < 25)
                throw new plsException(PLS_ERROR.WRONG_CARD_DATA, Properties.Resources.IDS_INVALID_FASCN);
            // ShiftBits rewrites the array by reference, so working on a copy leaves the array
            // returned by FASCN unchanged.
            fascn = (byte[])fascn.Clone();

            // 40 characters of 5 bits (4 data bits, least significant first, and a parity
            // bit), decoded from right to left
            byte[] digits = new byte[40];
            for (int i = 0; i < digits.Length; i++)
            {
                int n = 0;
                for (int bit = 3; bit >= 0; bit--)
                {
                    CardHex.ShiftBits(ref fascn, 1);
                    n |= (fascn[24] & 1) << bit;
                }
                // The fifth shift discards the parity bit.
                CardHex.ShiftBits(ref fascn, 1);
                // Filling from the end restores left-to-right order, because the last character is
                // decoded first.
                digits[digits.Length - (i + 1)] = (byte)n;
            }

            string guid = "";
            // i runs from 22 to 37, taking 16 characters and leaving out the first 22 and the last
            // 2.
            for (int i = digits.Length - 18; i < digits.Length - 2; i++)
                guid += digits[i].ToString();
            return guid;
        }

        private X509Certificate2 ReadCertificate(byte[] objectId, bool pivAuthentication)
        {
            byte[] container = _piv.GetData(objectId);
            // Fewer than 10 bytes counts as a missing certificate, not an unreadable one.
            if (container == null || container.Length < 10)
                throw new plsException(PLS_ERROR.WRONG_CARD_DATA, pivAuthentication
                    ? Properties.Resources.IDS_PIV_AUTH_CERT_NOT_FOUND : Properties.Resources.IDS_DIGITAL_SIGNATURE_CERT_NOT_FOUND);

            X509Certificate2 cert;
            try
            {
                cert = new PivCardCertificate(container, "CONTAINER").X509Certificate;
            }
            catch (Exception ex)
            {
                plsDebug.Error("Unable to read certificate: " + ex.Message);
                throw new plsException(PLS_ERROR.WRONG_CARD_DATA, pivAuthentication
                    ? Properties.Resources.IDS_CANNOT_READ_PIV_AUTH_CERT : Properties.Resources.IDS_CANNOT_READ_DIGITAL_SIGNATURE_CERT);
            }

            if (!NorteVel.IGNORE_CERTIFICATE_FAILURES)
            {
                bool valid;
                try
                {
                    X509Chain chain = new X509Chain();
                    // Build still checks trust and the validity period, but revocation is never
                    // checked.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    valid = chain.Build(cert);
                }
                catch (Exception ex)
                {
                    plsDebug.Error("Unable to verify certificate: " + ex.Message);
                    throw new plsException(PLS_ERROR.CERT_VERIFICATION_FAILED, pivAuthentication
                        ? Properties.Resources.IDS_PIV_AUTH_CERT_VERIFICATION_FAILED : Properties.Resources.IDS_DIGITAL_SIGNATURE_CERT_VERIFICATION_FAILED);
                }
                if (!valid)
                    throw new plsException(PLS_ERROR.CERT_VERIFICATION_FAILED, pivAuthentication
                        ? Properties.Resources.IDS_INVALID_PIV_AUTH_CERT : Properties.Resources.IDS_INVALID_DIGITAL_SIGNATURE_CERT);
            }
            return cert;
        }
    }
}
