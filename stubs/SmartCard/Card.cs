// Stand-in for a PIV/CAC smart card (the device behind the Subsembly SmartCard library).
// It answers the APDUs that the CAC and PIV modules send; every answer is computed from
// the card folder, and what changes is written back to it.
//
// Card folder format:
//   card.txt      key=value lines: pin and puk (8 bytes as hex, FF-padded), pin-tries and
//                 puk-tries (tries left, 3 when reset), admin-key (hex; 24 bytes for
//                 3DES, 32 for AES-256) and admin-algorithm (03 or 0C, hex).
//   piv/<ID>.bin  PIV data object <ID> (hex object id, e.g. 5FC102) as GET DATA returns it:
//                 the whole 53 container.
//   keys/<KR>.xml RSA private key of key reference <KR> (hex, e.g. 9A) as .NET key XML.
//   cac/<ID>.bin  CAC data object <ID> (hex, e.g. 0200) as a simple-TLV record (tag byte,
//                 length byte, value); the card serves it as its tag buffer and value buffer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;

namespace Subsembly.SmartCard
{
    internal class Card
    {
        private static readonly byte[] PIV_AID = { 0xA0, 0x00, 0x00, 0x03, 0x08, 0x00, 0x00, 0x10, 0x00 };
        private static readonly byte[] CAC_RID = { 0xA0, 0x00, 0x00, 0x00, 0x79 };
        private static readonly byte[] CACV2_PIX = { 0x01, 0x00 };
        private const int MAX_TRIES = 3;

        private readonly string m_folder;
        private readonly object m_sync = new object();
        private Dictionary<string, string> m_state;

        private bool m_pinVerified, m_adminAuthenticated;
        private Channel m_channel;

        /// <summary>
        /// What each connection (card handle) has of its own, as on a logical channel: the
        /// selection, the answer waiting for GET RESPONSE, a chained command and a challenge.
        /// </summary>
        internal class Channel
        {
            internal bool PivSelected, CacSelected;
            internal string CacObject;
            internal byte[] AdminChallenge;
            internal byte[] Pending = new byte[0];
            internal byte[] Chain = new byte[0];
        }

        internal Card(string folder)
        {
            m_folder = folder;
            m_state = File.ReadAllLines(Path.Combine(folder, "card.txt"))
                .Where(l => l.Contains("=") && !l.StartsWith("#"))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
        }

        internal string Folder { get { return m_folder; } }

        /// <summary>
        /// Always this fixed ATR, where a real card reports its own.
        /// </summary>
        internal byte[] ATR { get { return CardHex.ToByteArray("3B8880010000000000000000"); } }

        /// <summary>A warm reset: PIN and admin key no longer authenticated, nothing selected.</summary>
        internal Channel Reset()
        {
            lock (m_sync)
                m_pinVerified = m_adminAuthenticated = false;
            return new Channel();
        }

        internal CardResponseAPDU Transmit(CardCommandAPDU cmd, Channel channel)
        {
            lock (m_sync)
            {
                m_channel = channel;
                byte[] data = cmd.Data;
                if ((cmd.CLA & 0x10) != 0 || m_channel.Chain.Length > 0)
                {
                    // command chaining: collect the blocks; the last one (CLA without 10) runs the command
                    m_channel.Chain = m_channel.Chain.Concat(data).ToArray();
                    if ((cmd.CLA & 0x10) != 0)
                        return new CardResponseAPDU(null, 0x9000);
                    data = m_channel.Chain;
                    m_channel.Chain = new byte[0];
                }
                try
                {
                    return Execute(cmd, data);
                }
                catch (ArgumentException)
                {
                    return new CardResponseAPDU(null, 0x6A80);
                }
            }
        }

        private CardResponseAPDU Execute(CardCommandAPDU cmd, byte[] data)
        {
            switch (cmd.INS)
            {
                case 0xA4: return Select(cmd.P1, data);
                case 0xC0: return Answer(null, cmd.Le);
                case 0x56: return m_channel.CacObject == null ? Status(0x6986) : Answer(CacProperties(), cmd.Le);
                case 0x52: return ReadBuffer(cmd.P1 << 8 | cmd.P2, data, cmd.Le);
            }
            if (!m_channel.PivSelected)
                return Status(0x6D00);
            switch (cmd.INS)
            {
                case 0xCB: return GetData(data);
                case 0xDB: return PutData(data);
                case 0x20: return Verify(cmd.P2, data);
                case 0x24: return ChangeReferenceData(cmd.P2, data);
                case 0x87: return GeneralAuthenticate(cmd.P1, cmd.P2, data);
                case 0x47: return GenerateKeyPair(cmd.P2, data);
            }
            return Status(0x6D00);
        }

        private static CardResponseAPDU Status(int sw)
        {
            return new CardResponseAPDU(null, sw);
        }

        /// <summary>Answers with up to 256 bytes; the rest waits for GET RESPONSE (61xx).</summary>
        private CardResponseAPDU Answer(byte[] data, int le)
        {
            if (data != null)
                m_channel.Pending = data;
            int max = le <= 0 ? 256 : Math.Min(le, 256);
            int n = Math.Min(max, m_channel.Pending.Length);
            byte[] chunk = m_channel.Pending.Take(n).ToArray();
            m_channel.Pending = m_channel.Pending.Skip(n).ToArray();
            int more = m_channel.Pending.Length;
            return new CardResponseAPDU(chunk, more == 0 ? 0x9000 : 0x6100 | Math.Min(more, 256) & 0xFF);
        }

        #region SELECT and CAC

        private CardResponseAPDU Select(byte p1, byte[] aid)
        {
            if (p1 == 0x02)
            {
                if (!m_channel.CacSelected || !File.Exists(CacFile(aid)))
                    return Status(0x6A82);
                m_channel.CacObject = CacFile(aid);
                return Status(0x9000);
            }
            m_channel.PivSelected = m_channel.CacSelected = false;
            m_channel.CacObject = null;
            if (aid.Length >= PIV_AID.Length && CardHex.IsEqual(aid, 0, PIV_AID, 0, PIV_AID.Length))
            {
                m_channel.PivSelected = true;
                // application property template with the application identifier
                byte[] apt = new CardDataObject(0x61, new CardDataObject(0x4F, PIV_AID.Skip(5).ToArray()).Generate(CardDataObjectEncoding.BER)).Generate(CardDataObjectEncoding.BER);
                return Answer(apt, 0);
            }
            if (aid.Length == 7 && CardHex.IsEqual(aid, 0, CAC_RID, 0, 5))
            {
                byte[] id = aid.Skip(5).ToArray();
                if (CardHex.IsEqual(id, CACV2_PIX) && Directory.Exists(Path.Combine(m_folder, "cac")))
                    m_channel.CacSelected = true;
                else if (File.Exists(CacFile(id)))
                {
                    m_channel.CacSelected = true;
                    m_channel.CacObject = CacFile(id);
                }
                if (m_channel.CacSelected)
                    return Status(0x9000);
            }
            return Status(0x6A82);
        }

        private string CacFile(byte[] id)
        {
            return Path.Combine(m_folder, "cac", CardHex.FromByteArray(id) + ".bin");
        }

        /// <summary>The selected CAC object's tag buffer (type 1) or value buffer (type 2), each led by its two-byte little-endian length.</summary>
        private byte[] CacBuffer(int type)
        {
            byte[] record = File.ReadAllBytes(m_channel.CacObject);
            MemoryStream tags = new MemoryStream(), values = new MemoryStream();
            int offset = 0, remaining = record.Length;
            while (offset < record.Length)
            {
                CardDataObject o = CardDataObject.Parse(record, ref offset, ref remaining, CardDataObjectEncoding.Simple);
                tags.WriteByte((byte)o.Tag);
                tags.WriteByte((byte)o.Length);
                values.Write(o.Value, 0, o.Length);
            }
            byte[] buffer = (type == 1 ? tags : values).ToArray();
            return new[] { (byte)buffer.Length, (byte)(buffer.Length >> 8) }.Concat(buffer).ToArray();
        }

        private byte[] CacProperties()
        {
            // 01: applet version; 50: tag and value buffer lengths
            return CardHex.ToByteArray("010121").Concat(new byte[] { 0x50, 0x04 })
                .Concat(CacBuffer(1).Take(2)).Concat(CacBuffer(2).Take(2)).ToArray();
        }

        private CardResponseAPDU ReadBuffer(int offset, byte[] request, int le)
        {
            if (m_channel.CacObject == null)
                return Status(0x6986);
            if (request.Length != 2 || (request[0] != 1 && request[0] != 2))
                return Status(0x6A80);
            byte[] buffer = CacBuffer(request[0]);
            if (offset + request[1] > buffer.Length)
                return Status(0x6B00);
            return Answer(buffer.Skip(offset).Take(request[1]).ToArray(), 0);
        }

        #endregion

        #region PIV data objects

        private static byte[] ObjectId(byte[] data)
        {
            if (data.Length < 2 || data[0] != 0x5C || data.Length < 2 + data[1])
                throw new ArgumentException("tag list expected");
            return data.Skip(2).Take(data[1]).ToArray();
        }

        private string PivFile(byte[] id)
        {
            return Path.Combine(m_folder, "piv", CardHex.FromByteArray(id) + ".bin");
        }

        private CardResponseAPDU GetData(byte[] data)
        {
            string file = PivFile(ObjectId(data));
            return File.Exists(file) ? Answer(File.ReadAllBytes(file), 0) : Status(0x6A82);
        }

        private CardResponseAPDU PutData(byte[] data)
        {
            if (!m_adminAuthenticated)
                return Status(0x6982);
            byte[] id = ObjectId(data);
            int offset = 2 + id.Length, remaining = data.Length - offset;
            CardDataObject value = CardDataObject.Parse(data, ref offset, ref remaining, CardDataObjectEncoding.BER);
            if (value.Tag != 0x53 || remaining != 0)
                return Status(0x6A80);
            Directory.CreateDirectory(Path.Combine(m_folder, "piv"));
            File.WriteAllBytes(PivFile(id), value.Generate(CardDataObjectEncoding.BER));
            return Status(0x9000);
        }

        #endregion

        #region PIN and PUK

        private CardResponseAPDU Verify(byte reference, byte[] value)
        {
            string name = reference == 0x80 ? "pin" : reference == 0x81 ? "puk" : null;
            if (name == null)
                return Status(0x6A88);
            int tries = int.Parse(m_state[name + "-tries"]);
            if (value.Length == 0)
                return Status(tries == 0 ? 0x6983 : (reference == 0x80 && m_pinVerified) ? 0x9000 : 0x63C0 | tries);
            if (value.Length != 8)
                return Status(0x6A80);
            return CheckReference(name, value, reference == 0x80);
        }

        private CardResponseAPDU CheckReference(string name, byte[] value, bool isPin)
        {
            int tries = int.Parse(m_state[name + "-tries"]);
            if (tries == 0)
                return Status(0x6983);
            if (!CardHex.IsEqual(value, CardHex.ToByteArray(m_state[name])))
            {
                if (isPin)
                    m_pinVerified = false;
                m_state[name + "-tries"] = (--tries).ToString();
                SaveState();
                return Status(0x63C0 | tries);
            }
            if (tries != MAX_TRIES)
            {
                m_state[name + "-tries"] = MAX_TRIES.ToString();
                SaveState();
            }
            if (isPin)
                m_pinVerified = true;
            return Status(0x9000);
        }

        private CardResponseAPDU ChangeReferenceData(byte reference, byte[] data)
        {
            string name = reference == 0x80 ? "pin" : reference == 0x81 ? "puk" : null;
            if (name == null)
                return Status(0x6A88);
            if (data.Length != 16)
                return Status(0x6A80);
            CardResponseAPDU resp = CheckReference(name, data.Take(8).ToArray(), reference == 0x80);
            if (resp.SW != 0x9000)
                return resp;
            m_state[name] = CardHex.FromByteArray(data, 8, 8);
            SaveState();
            return resp;
        }

        private void SaveState()
        {
            File.WriteAllLines(Path.Combine(m_folder, "card.txt"), m_state.Select(kv => kv.Key + "=" + kv.Value));
        }

        #endregion

        #region GENERAL AUTHENTICATE and GENERATE ASYMMETRIC KEY PAIR

        private static Dictionary<int, byte[]> Template(byte[] data, int tag)
        {
            int offset = 0, remaining = data.Length;
            CardDataObject outer = CardDataObject.Parse(data, ref offset, ref remaining, CardDataObjectEncoding.BER);
            if (outer.Tag != tag)
                throw new ArgumentException("template expected");
            Dictionary<int, byte[]> items = new Dictionary<int, byte[]>();
            byte[] inner = outer.Value;
            offset = 0; remaining = inner.Length;
            while (offset < inner.Length)
            {
                CardDataObject o = CardDataObject.Parse(inner, ref offset, ref remaining, CardDataObjectEncoding.BER);
                items[o.Tag] = o.Value;
            }
            return items;
        }

        private CardResponseAPDU GeneralAuthenticate(byte algorithm, byte keyReference, byte[] data)
        {
            Dictionary<int, byte[]> items = Template(data, 0x7C);
            if (keyReference == 0x9B)
                return AdminAuthenticate(algorithm, items);

            RSA key = LoadKey(keyReference);
            if (key == null)
                return Status(0x6A88);
            if (algorithm != (key.KeySize == 1024 ? 0x06 : key.KeySize == 2048 ? 0x07 : -1))
                return Status(0x6A86);
            // One PIN verification here covers every later use of 9A, 9C and 9D, while a PIV card
            // asks for the PIN again right before each 9C signature.
            if (keyReference != 0x9E && !m_pinVerified)
                return Status(0x6982);
            byte[] challenge;
            if (!items.TryGetValue(0x81, out challenge) || !items.ContainsKey(0x82) || challenge.Length != key.KeySize / 8)
                return Status(0x6A80);

            // the raw private-key operation
            RSAParameters p = key.ExportParameters(true);
            BigInteger result = BigInteger.ModPow(Unsigned(challenge), Unsigned(p.D), Unsigned(p.Modulus));
            byte[] response = result.ToByteArray().Reverse().SkipWhile(b => b == 0).ToArray();
            response = new byte[challenge.Length - response.Length].Concat(response).ToArray();
            return Answer(Wrap(0x7C, new CardDataObject(0x82, response)), 0);
        }

        private CardResponseAPDU AdminAuthenticate(byte algorithm, Dictionary<int, byte[]> items)
        {
            if (algorithm != Convert.ToByte(m_state["admin-algorithm"], 16))
                return Status(0x6A86);
            SymmetricAlgorithm cipher = algorithm == 0x03 ? (SymmetricAlgorithm)TripleDES.Create() : Aes.Create();
            cipher.Mode = CipherMode.ECB;
            cipher.Padding = PaddingMode.None;
            cipher.Key = CardHex.ToByteArray(m_state["admin-key"]);
            int blockSize = cipher.BlockSize / 8;

            byte[] value;
            if (items.TryGetValue(0x81, out value) && value.Length == 0)
            {
                m_adminAuthenticated = false;
                m_channel.AdminChallenge = new byte[blockSize];
                RandomNumberGenerator.Create().GetBytes(m_channel.AdminChallenge);
                return Answer(Wrap(0x7C, new CardDataObject(0x81, m_channel.AdminChallenge)), 0);
            }
            if (items.TryGetValue(0x82, out value) && m_channel.AdminChallenge != null)
            {
                byte[] expected = cipher.CreateEncryptor().TransformFinalBlock(m_channel.AdminChallenge, 0, blockSize);
                m_channel.AdminChallenge = null;
                m_adminAuthenticated = CardHex.IsEqual(value, expected);
                return Status(m_adminAuthenticated ? 0x9000 : 0x6982);
            }
            return Status(0x6A80);
        }

        private CardResponseAPDU GenerateKeyPair(byte keyReference, byte[] data)
        {
            if (!m_adminAuthenticated)
                return Status(0x6982);
            byte[] mechanism;
            if (!Template(data, 0xAC).TryGetValue(0x80, out mechanism) || mechanism.Length != 1)
                return Status(0x6A80);
            int bits = mechanism[0] == 0x06 ? 1024 : mechanism[0] == 0x07 ? 2048 : 0;
            if (bits == 0 || (keyReference & 0xF8) != 0x98 && (keyReference < 0x82 || keyReference > 0x95))
                return Status(0x6A86);

            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(bits);
            rsa.PersistKeyInCsp = false;
            Directory.CreateDirectory(Path.Combine(m_folder, "keys"));
            File.WriteAllText(KeyFile(keyReference), rsa.ToXmlString(true));
            RSAParameters p = rsa.ExportParameters(false);
            return Answer(Wrap(0x7F49, new CardDataObject(0x81, p.Modulus), new CardDataObject(0x82, p.Exponent)), 0);
        }

        private string KeyFile(byte keyReference)
        {
            return Path.Combine(m_folder, "keys", keyReference.ToString("X2") + ".xml");
        }

        private RSA LoadKey(byte keyReference)
        {
            if (!File.Exists(KeyFile(keyReference)))
                return null;
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(File.ReadAllText(KeyFile(keyReference)));
            return rsa;
        }

        private static BigInteger Unsigned(byte[] bigEndian)
        {
            return new BigInteger(bigEndian.Reverse().Concat(new byte[] { 0 }).ToArray());
        }

        private static byte[] Wrap(int tag, params CardDataObject[] items)
        {
            CardDataObjectList list = new CardDataObjectList();
            foreach (CardDataObject o in items)
                list.Add(o);
            return new CardDataObject(tag, list.Generate(CardDataObjectEncoding.BER)).Generate(CardDataObjectEncoding.BER);
        }

        #endregion
    }
}
