/*
 * Parses a CHUID, one tag-length-value object whose value holds tagged items, and keeps the
 * FASC-N, GUID, cardholder UUID and expiration date as raw byte arrays, along with the whole input
 * for RawData. It reads the items with the same steps as PivCardCapabilites: it skips the outer
 * header, clears bit 0x20 of each tag for Parse, restores the tag, and stores the values of
 * recognised non-empty items.
 */
using System;
using System.Linq;
using System.Text;
using Subsembly.SmartCard;

namespace FendaTra.CardModule.PIV
{
	/// <summary>
	/// These values are matched against the tag byte as it appears in the data, before masking. The
	/// issuer signature and error detection code tags have no case in the constructor, so those
	/// items are dropped.
	/// </summary>
	public enum PIV_CHUID_TAG
	{
		TAG_FASCN = 0x30,
		TAG_GUID = 0x34,
		TAG_EXPIRATION_DATE = 0x35,
		TAG_CARDHOLDER_UUID = 0x36,
		TAG_ISSUER_ASYMMETRIC_SIGNATURE = 0x3E,
		TAG_ERROR_DETECTION_CODE = 0xFE
	}

	public class PivCardChuid
	{
		byte[] m_vbDataItem_FASCN = null;
		byte[] m_vbDataItem_GUID = null;
		byte[] m_vbDataItem_UUID = null;
		byte[] m_vbDataItem_EXP_DATE = null;
		byte[] m_vbChuid = null;

		public PivCardChuid(byte[] chuidData)
		{
			m_vbDataItem_FASCN = null;
			m_vbDataItem_GUID = null;
			m_vbDataItem_UUID = null;
			m_vbDataItem_EXP_DATE = null;
			m_vbChuid = null;
			int iNextByte = 0;

			// Unlike PivCardCapabilites, this accepts any non-empty array, with no minimum length.
			if (chuidData == null || chuidData.Length == 0) {
				throw new ArgumentNullException("CHUID data", "The data passed into this class must be non-zero");
			}

			int nDataLen = chuidData.Length;
			CardDataObject obj = CardDataObject.Parse(chuidData, ref iNextByte, ref nDataLen, CardDataObjectEncoding.PRIMITIVE);
			iNextByte = chuidData.Length - obj.Length;
			nDataLen = obj.Length;

			// loop, extracting all the objects
			while (iNextByte < chuidData.Length) {
				CardDataObject dataObj = null;

				byte tag = chuidData[iNextByte];		// temporarily disable the constructed bits, for parsing
				int tagOffset = iNextByte;
				chuidData[iNextByte] &= 0xDF;
				dataObj = CardDataObject.Parse(chuidData, ref iNextByte, ref nDataLen, CardDataObjectEncoding.PRIMITIVE);
				dataObj.Tag = tag;
				chuidData[tagOffset] = tag;

				switch (dataObj.Tag) {
					case (int)PIV_CHUID_TAG.TAG_FASCN:
						if (dataObj.Length != 0)
							m_vbDataItem_FASCN = dataObj.Value;
						break;

					case (int)PIV_CHUID_TAG.TAG_GUID:
						if (dataObj.Length != 0)
							m_vbDataItem_GUID = dataObj.Value;
						break;

					case (int)PIV_CHUID_TAG.TAG_CARDHOLDER_UUID:
						if (dataObj.Length != 0)
							m_vbDataItem_UUID = dataObj.Value;
						break;

					case (int)PIV_CHUID_TAG.TAG_EXPIRATION_DATE:
						if (dataObj.Length != 0)
							m_vbDataItem_EXP_DATE = dataObj.Value;
						break;
				}
			}

			// now that everything is parsed, keep the original byte array
			m_vbChuid = chuidData;
		}

		// property returns bytes as binary data
		public byte[] FASCN
		{
			// Returns null when the item was absent or had zero length.
			get { return m_vbDataItem_FASCN; }
		}

		public byte[] GUID
		{
			get { return m_vbDataItem_GUID; }
		}

		public byte[] UUID
		{
			get { return m_vbDataItem_UUID; }
		}

		public byte[] EXP_DATE
		{
			get { return m_vbDataItem_EXP_DATE; }
		}

		public byte[] RawData
		{
			get { return m_vbChuid; }
		}

		/// <summary>
		/// Generates a string containing a hex summary of the CHUID
		/// </summary>
		/// <returns>
		/// A <see cref="System.String"/>
		/// </returns>
		public override string ToString()
		{
			StringBuilder sModes = new StringBuilder (255);

			sModes.Append ("CHUID  ");

			if (m_vbChuid != null) {
				// Buffers longer than 32 bytes are shortened to their first and last 16 bytes. For
				// a 100-byte CHUID, that is bytes 0 to 15, then " ... ", then bytes 84 to 99, then
				// "(100 bytes total)". A buffer of exactly 32 bytes is printed whole.
				if (m_vbChuid.Length > 32) {
					sModes.Append (CardHex.FromByteArray (m_vbChuid, 0, 16));
					sModes.Append (" ... ");
					sModes.Append (CardHex.FromByteArray (m_vbChuid, m_vbChuid.Length - 16, 16));
					sModes.Append (" (" + m_vbChuid.Length + " bytes total)");
				} else
					sModes.Append (CardHex.FromByteArray (m_vbChuid));
			}

			return sModes.ToString ();
		}

		~PivCardChuid()
		{
		}

	}
//	class PivCardChuid
}
// namespace
