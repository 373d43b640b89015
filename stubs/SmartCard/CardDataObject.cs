// Stand-in for the commercial Subsembly SmartCard library (not served by any registry):
// tag-length-value data objects, only the members this project calls.
using System;
using System.Collections.Generic;
using System.IO;

namespace Subsembly.SmartCard
{
    /// <summary>Simple and TagLength: one tag byte, one length byte or FF and two length bytes.
    /// BER and PRIMITIVE: BER tags of one or more bytes, BER lengths (nn, 81 nn, 82 nn nn).</summary>
    public enum CardDataObjectEncoding
    {
        Simple,
        TagLength,
        BER,
        PRIMITIVE
    }

    public class CardDataObject
    {
        public CardDataObject(int tag, byte[] value)
        {
            Tag = tag;
            Value = value ?? new byte[0];
        }

        public CardDataObject(int tag) : this(tag, null) { }

        public int Tag { get; set; }
        public byte[] Value { get; private set; }
        public int Length { get { return Value.Length; } }

        private static bool IsBer(CardDataObjectEncoding encoding)
        {
            return encoding == CardDataObjectEncoding.BER || encoding == CardDataObjectEncoding.PRIMITIVE;
        }

        /// <summary>Reads one object at offset, moves offset past it and lessens remaining.</summary>
        public static CardDataObject Parse(byte[] data, ref int offset, ref int remaining, CardDataObjectEncoding encoding)
        {
            int pos = offset;
            int end = Math.Min(data.Length, offset + remaining);
            Func<byte> next = () =>
            {
                if (pos >= end)
                    throw new ArgumentException("data object truncated at offset " + pos);
                return data[pos++];
            };

            int tag = next();
            int length;
            if (IsBer(encoding))
            {
                if ((tag & 0x1F) == 0x1F)
                {
                    byte b;
                    do { b = next(); tag = (tag << 8) | b; } while ((b & 0x80) != 0);
                }
                length = next();
                if (length == 0x81)
                    length = next();
                else if (length == 0x82)
                    length = (next() << 8) | next();
                else if (length > 0x7F)
                    throw new ArgumentException("unsupported BER length byte " + length.ToString("X2"));
            }
            else
            {
                length = next();
                if (length == 0xFF)
                    length = (next() << 8) | next();
            }
            if (pos + length > end)
                throw new ArgumentException("data object length " + length + " exceeds the data");

            byte[] value = new byte[length];
            Array.Copy(data, pos, value, 0, length);
            pos += length;
            remaining -= pos - offset;
            offset = pos;
            return new CardDataObject(tag, value);
        }

        public byte[] Generate(CardDataObjectEncoding encoding)
        {
            MemoryStream ms = new MemoryStream();
            List<byte> tagBytes = new List<byte>();
            for (int t = Tag; t > 0xFF; t >>= 8)
                tagBytes.Insert(0, (byte)t);
            tagBytes.Insert(0, (byte)(Tag >> (8 * tagBytes.Count)));
            ms.Write(tagBytes.ToArray(), 0, tagBytes.Count);

            int n = Value.Length;
            if (IsBer(encoding))
            {
                if (n > 0xFF)
                    ms.Write(new byte[] { 0x82, (byte)(n >> 8), (byte)n }, 0, 3);
                else if (n > 0x7F)
                    ms.Write(new byte[] { 0x81, (byte)n }, 0, 2);
                else
                    ms.WriteByte((byte)n);
            }
            else if (n >= 0xFF)
                ms.Write(new byte[] { 0xFF, (byte)(n >> 8), (byte)n }, 0, 3);
            else
                ms.WriteByte((byte)n);
            ms.Write(Value, 0, n);
            return ms.ToArray();
        }
    }

    public class CardDataObjectList
    {
        private readonly List<CardDataObject> m_objects = new List<CardDataObject>();

        public void Add(CardDataObject dataObject)
        {
            m_objects.Add(dataObject);
        }

        public void Add(int tag, byte[] value)
        {
            m_objects.Add(new CardDataObject(tag, value));
        }

        public byte[] Generate(CardDataObjectEncoding encoding)
        {
            MemoryStream ms = new MemoryStream();
            foreach (CardDataObject o in m_objects)
            {
                byte[] b = o.Generate(encoding);
                ms.Write(b, 0, b.Length);
            }
            return ms.ToArray();
        }
    }
}
