// Stand-in for the commercial Subsembly SmartCard library (not served by any registry):
// command and response APDUs, only the members this project calls.
using System;

namespace Subsembly.SmartCard
{
    public class CardCommandAPDU
    {
        private byte[] m_data = new byte[0];

        public CardCommandAPDU(byte cla, byte ins, byte p1, byte p2, int le) : this(cla, ins, p1, p2, null, le) { }

        public CardCommandAPDU(byte cla, byte ins, byte p1, byte p2, byte[] data) : this(cla, ins, p1, p2, data, -1) { }

        /// <param name="le">Expected length; 0 and 256 both ask for up to 256 bytes, -1 for none.</param>
        public CardCommandAPDU(byte cla, byte ins, byte p1, byte p2, byte[] data, int le)
        {
            CLA = cla; INS = ins; P1 = p1; P2 = p2; Le = le;
            if (data != null)
                AppendData(data);
        }

        public byte CLA { get; set; }
        internal byte INS { get; private set; }
        internal byte P1 { get; private set; }
        internal byte P2 { get; private set; }
        internal int Le { get; private set; }

        internal byte[] Data { get { return m_data; } }

        public void AppendData(byte value)
        {
            AppendData(new byte[] { value }, 0, 1);
        }

        public void AppendData(byte[] data)
        {
            AppendData(data, 0, data.Length);
        }

        public void AppendData(byte[] data, int offset, int count)
        {
            int old = m_data.Length;
            Array.Resize(ref m_data, old + count);
            Array.Copy(data, offset, m_data, old, count);
        }

        public void SetData(byte[] data, int offset, int count)
        {
            m_data = new byte[0];
            AppendData(data, offset, count);
        }
    }

    public class CardResponseAPDU
    {
        private readonly byte[] m_data;

        internal CardResponseAPDU(byte[] data, int sw)
        {
            m_data = data ?? new byte[0];
            SW = sw;
        }

        public int SW { get; private set; }
        public byte SW1 { get { return (byte)(SW >> 8); } }
        public byte SW2 { get { return (byte)SW; } }

        /// <summary>True for 9000 and for 61xx (more data waiting).</summary>
        public bool IsSuccessful { get { return SW == 0x9000 || SW1 == 0x61; } }

        /// <summary>The response data, or null when the answer holds only the status word.</summary>
        public byte[] GetData()
        {
            return m_data.Length == 0 ? null : (byte[])m_data.Clone();
        }
    }
}
