// Stand-in for the commercial Subsembly SmartCard library (not served by any registry):
// hex and byte helpers, only the members this project calls.
using System;
using System.Text;

namespace Subsembly.SmartCard
{
    public static class CardHex
    {
        public static string FromByteArray(byte[] data)
        {
            return data == null ? string.Empty : FromByteArray(data, 0, data.Length);
        }

        public static string FromByteArray(byte[] data, int offset, int count)
        {
            StringBuilder sb = new StringBuilder(count * 2);
            for (int i = offset; i < offset + count; i++)
                sb.Append(data[i].ToString("X2"));
            return sb.ToString();
        }

        public static byte[] ToByteArray(string hex)
        {
            hex = hex.Replace(" ", "");
            if (hex.Length % 2 != 0)
                throw new ArgumentException("odd number of hex digits");
            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return data;
        }

        /// <summary>The bytes as readable text; bytes outside printable ASCII show as '.'.</summary>
        public static string DataToTrace(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length);
            foreach (byte b in data)
                sb.Append(b >= 0x20 && b < 0x7F ? (char)b : '.');
            return sb.ToString();
        }

        public static bool IsEqual(byte[] a, byte[] b)
        {
            if (a == null || b == null)
                return a == b;
            return a.Length == b.Length && IsEqual(a, 0, b, 0, a.Length);
        }

        public static bool IsEqual(byte[] a, int offsetA, byte[] b, int offsetB, int count)
        {
            if (a == null || b == null || offsetA + count > a.Length || offsetB + count > b.Length)
                return false;
            for (int i = 0; i < count; i++)
                if (a[offsetA + i] != b[offsetB + i])
                    return false;
            return true;
        }

        /// <summary>Shifts the whole array, read as one big-endian number, right by bits.</summary>
        public static void ShiftBits(ref byte[] data, int bits)
        {
            for (int n = 0; n < bits; n++)
            {
                int carry = 0;
                for (int i = 0; i < data.Length; i++)
                {
                    int next = data[i] & 1;
                    data[i] = (byte)((data[i] >> 1) | (carry << 7));
                    carry = next;
                }
            }
        }
    }
}
