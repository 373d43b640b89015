using System;
using System.Text;
using Subsembly.SmartCard;

namespace FendaTra.CardModule.PIV
{
    /// <summary>
    /// Class definitions for the PIVcardModule Security Object 
    /// 
    /// This is a tag-wrapped object defined by SP800-73-4
    ///     01.09.00 - 5.2.4: 
    ///         'Card Purpose        Tag
    ///         ' PIV Data Object    ID
    ///         ' --------------------------------------------
    ///         ' Mapping DG2CID     61 BA    { 61 tag is obsolete }
    ///         ' Security Object    53 BB
    ///
    /// There is currently no real parsing and verification of the data type.
    /// </summary>
    public class PivCardSecurityObject
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="containerData">byte array containing the Security Object container data</param>
        public PivCardSecurityObject(byte[] containerData)
        {

            // Both items start as null. One that is absent or zero-length stays null, and its
            // property then returns null.
            m_vbMap = null;
            m_vbSecurityObject = null;
            m_vbContainerData = null;

            int start = 0; // Parsing the data 
            int length = 0;

            if (containerData == null || containerData.Length == 0)
            {
                // An empty array is rejected the same way as null.
                throw new ArgumentNullException("Security Object container data", "The data passed into this class must be non-zero");
            }
            length = containerData.Length;

            CardDataObject cardDataOuter = CardDataObject.Parse(containerData, ref start, ref length, CardDataObjectEncoding.BER);

            // This skips the outer header by assuming the outer object ends at the last byte.
            // Example: 500 bytes with an outer value of 496 bytes gives start = 4.
            start = containerData.Length - cardDataOuter.Length;
            length = cardDataOuter.Length;

            while (start < containerData.Length)
            {

                CardDataObject cardData = null;

                // clear the constructed bit (0x20) of the tag for parsing reasons
                byte tmp = containerData[start];
                int saveIndex = start;

                // The mapping tag 0xBA and the security object tag 0xBB have bit 0x20 set and
                // would parse as 0x9A and 0x9B. The unmasked byte is put back into Tag so the
                // switch below matches.
                containerData[start] &= 0xDF;

                // parse the PIV data object
                cardData = CardDataObject.Parse(containerData, ref start, ref length, CardDataObjectEncoding.BER);
                cardData.Tag = tmp;
                containerData[saveIndex] = tmp;

                switch (cardData.Tag)
                {
                    // Values are stored as raw bytes. A repeated non-empty tag replaces the
                    // earlier value.
                    case (int)PIV_TAG.MAPPING_DG2CONTAINERID:
                        if (cardData.Length > 0)
                            m_vbMap = cardData.Value;
                        break;
                    case (int)PIV_TAG.SECURITY_OBJECT:
                        if (cardData.Length > 0)
                            m_vbSecurityObject = cardData.Value;
                        break;
                    case (int)PIV_TAG.ERROR_DETECTION_CODE:
                        break;

                }
                if (cardData.Length > 0)
                {
                    // do nothing for now, the tags have already been parsed
                }
                else
                {
                    if (cardData.Tag == 0xFE)
                    {
                        // eat up 254's
                    }
                    else
                    {
                    }
                }
            }
            // The caller's array is kept by reference, with every masked tag byte already
            // restored.
            m_vbContainerData = containerData;
        }
        #region SECURITY_OBJECT_DATA
        /// <summary>
        /// Returns the raw Mapping of data group association byte array 
        /// </summary>
        public byte[] MappingOfDGtoContainerID
        {
            get
            {
                return m_vbMap;
            }
        }
        /// <summary>
        /// Returns the raw Security Object byte array 
        /// </summary>
        public byte[] SecurityObject
        {
            get
            {
                return m_vbSecurityObject;
            }
        }
        /// <summary>
        /// Returns the raw Security Object array 
        /// </summary>
        public byte[] RawData
        {
            get
            {
                return m_vbContainerData;
            }
        }
        #endregion
        #region DATA_FIELD_DEFINITIONS
        // Private field definitions

        /// <summary>
        /// Mapping of DG to the ContainerID
        /// </summary>
        private byte[] m_vbMap = null;
        private byte[] m_vbSecurityObject = null;
        private byte[] m_vbContainerData = null;
        #endregion
        /// <summary>
        /// Converts the Security Object data to a tracing string indicating the first and last 16-bytes of the raw container.
        /// 
        /// </summary>
        /// <returns>Returns a string containing the first and last 16-bytes of the Security Object data.</returns>
        /// 
        public override string ToString()
        {
            StringBuilder s = new StringBuilder(255);
            s.Append("Security Object (raw container data) \n");

            if (m_vbContainerData != null)
            {
                // Above 32 bytes, only the first and last 16 are shown; at 32 or fewer the two
                // slices would overlap, so the whole array is printed. Example: 100 bytes shows
                // bytes 0 to 15 and 84 to 99.
                if (m_vbContainerData.Length > 32)
                {
                    s.Append("  " + CardHex.FromByteArray(m_vbContainerData, 0, 16));
                    s.Append("  ... ");
                    s.Append("  " + CardHex.FromByteArray(m_vbContainerData, m_vbContainerData.Length - 16, 16));
                    s.Append(" (" + m_vbContainerData.Length + " bytes total)");
                }
                else
                {
                    s.Append(CardHex.FromByteArray(m_vbContainerData));
                }
            }
            return s.ToString();
        } // End of ToString()

        /// <summary>
        /// PivCardSecurityObject Destructor
        /// </summary>
        ~PivCardSecurityObject()
        {

        } // End of Destructor


    } // End of the PivCardSecurityObject class definition

} //  End of the FendaTra namespace
