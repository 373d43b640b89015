/*
 * Talks to a CAC card through a Subsembly.SmartCard CardHandle using ISO 7816 APDUs, and turns an
 * object's separate tag and value buffers into one TLV byte array. CacCardEdge wraps a single
 * handle. GetData selects an applet, falling back to the CACv2 AID, then selects the object. It
 * then reads the tag buffer and the value buffer with READ BUFFER, first for a two-byte length and
 * then in full, and re-encodes the pairs. parseBufferResponse is the shared step that follows 61xx
 * status words with GET RESPONSE and joins the pieces. CacCardPersonInstance parses BER person
 * data into raw per-tag bytes shown as trace strings, and CacCardException carries an error code
 * with a fixed message.
 */
using System;

using Subsembly.SmartCard;

namespace FendaTra.CardModule.CAC
{
    /// <summary>
    /// Internal SDK interface for the CAC applet.
    /// </summary>
    /// <remarks>
    /// See "Common Access Card (CAC) Application, CAC Application 3.5." for documentation of CAC data structures. 
    /// </remarks>
    public static class CACC
	{
        /// <summary>
        /// API version as string
        /// </summary>
        public const string API_VERSION = "GalmeLor.CardModule.CAC rev. 16MAR2017";

        /// <summary>
        /// Class byte 00 is the ISO 7816 interindustry class, used here for SELECT, GET RESPONSE
        /// and GET PROPERTIES. 80 below is the proprietary class used for READ BUFFER and GET ACR.
        /// </summary>
        public const byte CLA           = 0x00;
        public const byte CLA_PROPRIETARY = 0x80;

        /// <summary>
        /// Read buffer APDU INS code.
		/// INS = READ
        /// </summary>
        public const byte INS_READ_BUFFER = 0x52;

        /// <summary>
        /// Get ACR APDU INS code.
		/// INS 4Ch
        /// </summary>
        public const byte INS_GET_ACR = 0x4C;

        /// <summary>
        /// Get properties APDU INS code.
		/// INS = GET PROPERTIES
        /// </summary>
        public const byte INS_GET_PROPERTIES = 0x56;

        /// <summary>
        /// DoD CAC RID
		/// </summary>
        public static byte[] RID_DOD_CAC = { 0xA0, 0x00, 0x00, 0x00, 0x79 };
        /// <summary>
        /// Appended to RID_DOD_CAC in GetData to build the fallback applet AID when the card
        /// refuses the AID made from the RID and the object ID.
        /// </summary>
        public static byte[] PIX_DOD_CACv2 = { 0x01, 0x00 };

        /// <summary>
        /// Access control applet PIX
        /// </summary>
        public static byte[] PIX_ACCESS_CONTROL_APPLET = { 0x03, 0x00 };
    }

    /// <summary>
    /// CAC data object identifiers.
    /// </summary>
    public static class CAC_OBJECTID
    {
        /// <summary>
        /// Person_ID instance
        /// </summary>
        public static byte[] PERSON_INSTANCE    = { 0x02, 0x00 };
        /// <summary>
        /// Personnel_ID instance
        /// </summary>
        public static byte[] PERSONNEL_INSTANCE = { 0x02, 0x01 };
    }

    /// <summary>
    /// Sends CAC commands over one card handle. Every method uses the same m_hCard, so the selects
    /// made by SelectApplet and SelectObject set the context that the later READ BUFFER and GET
    /// PROPERTIES commands act on.
    /// </summary>
    public class CacCardEdge
    {
        /// <summary>
        /// Set once in the constructor, which rejects null, and shared by every command this class
        /// sends.
        /// </summary>
        CardHandle m_hCard = null;

        /// <summary>
        /// Create management class instance.
        /// </summary>
        /// <param name="hCard">Card handle</param>
        public CacCardEdge(CardHandle hCard)
        {
			if (hCard == null)
			{
				throw new ArgumentNullException();
			}

            m_hCard = hCard;
        }

        /// <summary>
        /// Reads and assembles CAC buffer response.
        /// </summary>
        /// <param name="resp">CardResponseAPDU instance</param>
        /// <returns>Byte array of full buffer if successfully parsed.</returns>
        /// <exception cref="System.Exception">when the final status word is not 9000</exception>
        private byte[] parseBufferResponse(CardResponseAPDU resp)
		{
			// get the first buffer response
			byte[] retData = resp.GetData();

			// buffer count starts with the data already received
			int bufferCount = 0;
			// GetData can return null for a response with no data bytes, so the running count then
			// starts at zero.
			if (retData != null)
			{
				bufferCount = retData.Length;
			}

			// the response must be '9000' or '61xx' - use 61 to read again with appropriate length request
			if ((resp.SW1 != 0x90) && (resp.SW1 != 0x61))
			{
				// Any other first status yields null rather than an exception. GetData and
				// actionCommandReadBuffer turn that null into an exception, while GetProperties
				// passes it on.
				return null;
			}

			// while there is more data...
			while (resp.SW1 == 0x61)
			{
				// GET RESPONSE (INS C0) with Le taken from SW2, the number of bytes the card says
				// it still holds; for example, 6110 asks for 16 more bytes.
				CardCommandAPDU getResponseAPDU = new CardCommandAPDU(
					CACC.CLA
					, 0xC0     // GET RESPONSE
					, 0 // P1
					, 0 // P2
					, resp.SW2
					);

				// resp is replaced here, so the loop condition and the final status check see the
				// latest exchange, not the first.
				resp = m_hCard.SendCommand(getResponseAPDU);

				// A reply with any other status appends nothing and ends the loop, since its SW1
				// is not 61, which leads to the exception below.
				if ( (resp.SW1 == 0x61) || resp.SW == 0x9000 )
				{
					// Array.Resize on a null retData creates a new array, so an empty first reply
					// still gets filled. Example: the first reply has 0 bytes and 6110, GET
					// RESPONSE returns 16 bytes with 9000, and retData becomes those 16 bytes as
					// the loop ends.
					byte[] byteBuff = resp.GetData();
					// resize your retData to include the new buffer
					Array.Resize(ref retData, bufferCount + byteBuff.Length);

					// populate your new parts of the buffer
					byteBuff.CopyTo(retData, bufferCount);
					// reset your buffer count
					bufferCount = retData.Length;
				}
			}

			// Only 9000 counts as success here. A first status of 90 with a non-zero SW2 passes
			// the earlier check but ends in the exception.
			if (resp.SW == 0x9000)
			{
				return retData;
			}

			throw new Exception("parseBufferResponse(): WARNING: resp_data SHOULD HAVE BEEN POPULATED BUT IS NOT");
		}

		/// <summary>
		/// Performs the CAC ACR action.
		/// </summary>
		/// <param name="data">Data parameter</param>
		/// <returns>Response byte array.</returns>
        private byte[] actionCommandACR( byte[] data )
		{
			// GET ACR is sent with the proprietary class and the caller's bytes as command data.
			// The status word is not examined, only whether data came back.
			CardCommandAPDU command = new CardCommandAPDU(
				CACC.CLA_PROPRIETARY
				, CACC.INS_GET_ACR
				, 0  // P1
				, 0  // P2
				, data
				);

			CardResponseAPDU response = m_hCard.SendCommand(command);
                    
			// The body runs at most once, because it either breaks or returns, so it acts as an
			// if.
			while (response != null)
			{
				byte[] respData = response.GetData();
            
				if (respData == null)
					break;
                
				return respData;
			}
			return null;
		}

		
		/// <summary>
		/// Retrieves the properties of the selected object.
		/// </summary>
		/// <returns>Buffer Response array</returns>
		public byte[] GetProperties()
		{
			// Asks for up to 255 bytes (Le FF) with P1 01, for the object currently selected on
			// the card.
			CardCommandAPDU readAPDU = new CardCommandAPDU(
				CACC.CLA
				, CACC.INS_GET_PROPERTIES    // GET PROPERTIES
				, 0x01		   // P1
				, 0x00		   // P2
				, 0xFF
				);

			CardResponseAPDU bufferResponse = m_hCard.SendCommand(readAPDU);

			// Also runs at most once. Null comes back when the card's first status is neither 9000
			// nor 61xx, while a broken 61xx chain throws from parseBufferResponse.
			while (bufferResponse != null)
			{
				byte[] retData = parseBufferResponse(bufferResponse);

				if (retData == null)
					break;

				return retData;
			}
			return null;
		}

		/// <summary>
		/// Retrieves CAC (data) buffer in chunks of at most 16 bytes.
		/// </summary>
		/// <param name="dataOffset">Buffer offset</param>
		/// <param name="dataReadAmount">Amount of data</param>
		/// <returns>Buffer response byte array</returns>
		private byte[] actionCommandReadBuffer(int dataOffset, int dataReadAmount)
		{
			// Request data is the offset byte, then the byte count. The cast keeps only the low 8
			// bits of dataOffset, so only offsets 0 to 255 go out unchanged.
			byte[] request = new byte[] { (byte)dataOffset, (byte)dataReadAmount };
			// The first Array.Resize below shrinks this to the first chunk's length, so after one
			// pass the array holds only bytes the card returned.
			byte[] retData = new byte[255];
			int maxChunk = 16;
			int remaining = dataReadAmount;
			int bufferCount = 0;

			while (remaining > 0)
			{
                // Each request asks for at most 16 bytes; for a dataReadAmount of 40, the
                // requested sizes are 16, 16 and 8.
                request[1] = (byte)(remaining > maxChunk ? maxChunk : remaining);
                CardCommandAPDU    readAPDU = new CardCommandAPDU( CACC.CLA_PROPRIETARY, CACC.INS_READ_BUFFER, 0x00, 0x00, request );
                CardResponseAPDU    bufferResponse = m_hCard.SendCommand(readAPDU);

				byte[]              respData = parseBufferResponse(bufferResponse);
                // A null here means the card's first status was neither 9000 nor 61xx.
                if (respData == null)
                    throw new Exception("actionCommandReadBuffer(): ");

				Array.Resize(ref retData, bufferCount + respData.Length);
				Array.Copy(respData, 0, retData, bufferCount, respData.Length);
				bufferCount += respData.Length;
				// remaining drops by what the card actually returned, not by what was asked, so a
				// short reply is made up by further requests.
				remaining -= respData.Length;
			}

			return retData;
		}
		
        /// <summary>
        /// Returns the selected object's contents as one Simple-encoded TLV list built from its
        /// separate tag and value buffers. It returns null when no applet can be selected, when the
        /// fallback applet refuses the object, or when the value-buffer length read gets 6982.
        /// objectID must not be null, because its Length is read before any check.
        /// </summary>
        public byte[] GetData(byte[] objectID)
        {
			if (m_hCard == null)
			{
				throw new ArgumentNullException();
			}

			int len;

			/***********************************************/

			byte[] aid = new byte[CACC.RID_DOD_CAC.Length + objectID.Length];

			// The first AID is RID_DOD_CAC followed by the object ID; with a two-byte ID such as
			// PERSON_INSTANCE, it is 7 bytes long.
			int byteOffset = 0;

			CACC.RID_DOD_CAC.CopyTo(aid, byteOffset);
			byteOffset += CACC.RID_DOD_CAC.Length;
			objectID.CopyTo(aid, byteOffset);

			/***********************************************/
			// SELECT applet by object AID
			/***********************************************/
			bool aid_selected;
			bool cacV2_selected = false;

			// First tries the AID built from the CAC RID plus the object ID. If the card refuses
			// it, the CACv2 applet AID is tried. Null is returned when both selects fail, or when
			// the CACv2 applet refuses the object select.
			aid_selected = this.SelectApplet(aid);

			if (!aid_selected)
			{
				// Records that the fallback path was taken, which makes a refused object select
				// fatal further down.
				cacV2_selected = true;
				/***********************************************/
				// SELECT CACv2 applet
				/***********************************************/
				Array.Resize(ref aid, CACC.RID_DOD_CAC.Length + CACC.PIX_DOD_CACv2.Length);
				// aid is reused, resized to the RID plus the CACv2 PIX, and overwritten from the
				// start.
				byteOffset = 0;

				CACC.RID_DOD_CAC.CopyTo(aid, byteOffset);
				byteOffset += CACC.RID_DOD_CAC.Length;
				CACC.PIX_DOD_CACv2.CopyTo(aid, byteOffset);

				aid_selected = this.SelectApplet(aid);

				if (!aid_selected)
				{
					return null;
				}
			}

			// select CAC OBJECT
			bool isObjectSelected = this.SelectObject(objectID);
			// After a direct AID select, the object select result is ignored and reading goes on.
			// Only on the fallback path does a refused object select end the call with null.
			if (cacV2_selected && !isObjectSelected)
			{
				return null;
			}

			byte[] props = this.GetProperties();

			/***********************************************/
			// READ BUFFER: tag buffer
			/***********************************************/
			byte[] arrFILE_ACTION_READ_BUFFER = { 0x01, 0x02 };

            // Data 01 02: the first byte picks the tag buffer and the second asks for 2 bytes, the
            // little-endian length that prefixes that buffer.
            CardCommandAPDU bufferAPDU = new CardCommandAPDU(CACC.CLA_PROPRIETARY, CACC.INS_READ_BUFFER, 0x00, 0x00, arrFILE_ACTION_READ_BUFFER);
			CardResponseAPDU bufferResponse = m_hCard.SendCommand(bufferAPDU);

			byte[] bufferResponseData = parseBufferResponse(bufferResponse);

			if (bufferResponseData == null)
			{
				// A null here means the first status was neither 9000 nor 61xx, and that case is
				// reported as ArgumentNullException.
				throw new ArgumentNullException();
			}

			len = bufferResponseData[0];
			// Low byte first. The shift binds tighter than the OR, so bytes 1A 00 give len 26 and
			// bytes 00 01 give 256.
			len = len | bufferResponseData[1] << 8;
            // Only the low 8 bits of the length fit in the request byte.
            arrFILE_ACTION_READ_BUFFER[1] = (byte)len;

			// P2 = 2 starts the read after the two length bytes, so tagBuffer holds only tag and length
			// pairs.
			CardCommandAPDU read_buf = new CardCommandAPDU(CACC.CLA_PROPRIETARY, CACC.INS_READ_BUFFER, 0x00, 0x02, arrFILE_ACTION_READ_BUFFER);
			CardResponseAPDU read_resp = m_hCard.SendCommand(read_buf);
			byte[] tagBuffer = parseBufferResponse(read_resp);
			if (tagBuffer == null)
			{
				throw new ArgumentNullException();
			}

			/***********************************************/
			// READ BUFFER: value buffer
			/***********************************************/

			byte[] arrFILE_ACTION_READ_VALUE = { 0x02, 0x02 };

			// Same two-step read as for the tag buffer, with 02 as the first data byte to pick the
			// value buffer.
			CardCommandAPDU bufferAPDU2 = new CardCommandAPDU(CACC.CLA_PROPRIETARY, CACC.INS_READ_BUFFER, 0x00, 0x00, arrFILE_ACTION_READ_VALUE);
			CardResponseAPDU bufferResponse2 = m_hCard.SendCommand(bufferAPDU2);

			// 6982 is the ISO 7816 status for security status not satisfied. The value buffer is
			// then not readable, and null is returned instead of throwing.
			if ( bufferResponse2.SW == 0x6982 ) {
			    return null;
			}

			byte[] bufferResponseData2 = parseBufferResponse(bufferResponse2);

			if (bufferResponseData2 == null)
			{
				throw new ArgumentNullException();
			}
			int valueLen = bufferResponseData2[0];
			valueLen = valueLen | bufferResponseData2[1] << 8;
            arrFILE_ACTION_READ_VALUE[1] = (byte)valueLen;


			// P2 = 2 again skips the length prefix, so valueBuffer holds only the concatenated values.
			CardCommandAPDU read_buf2 = new CardCommandAPDU(CACC.CLA_PROPRIETARY, CACC.INS_READ_BUFFER, 0x00, 0x02, arrFILE_ACTION_READ_VALUE);
			CardResponseAPDU read_resp2 = m_hCard.SendCommand(read_buf2);

			byte[] valueBuffer = parseBufferResponse(read_resp2);
			if (valueBuffer == null)
			{
				throw new ArgumentNullException();
			}

			/***********************************************/

			int itemLength, valueOffset, tagIndex;
			byte tag;
			itemLength = valueOffset = 0;

			// Collects tag and value pairs in tag-buffer order; Generate then emits them as one
			// Simple-encoded byte array.
			CardDataObjectList items = new CardDataObjectList();

			tagIndex = 0;

			// len counts bytes of the tag buffer, two per item, since each entry is a one-byte tag
			// and a one-byte length. Example: tagBuffer 01 05 03 04 with len 4 yields tag 01 with
			// value bytes 0 to 4 and tag 03 with value bytes 5 to 8 of valueBuffer.
			while (tagIndex < len)
			{
				tag = tagBuffer[tagIndex++];
				itemLength = tagBuffer[tagIndex++];

				byte[] value = new byte[itemLength];

				// Each value starts where the previous one ended. A length that runs past the
				// value buffer stops the parse with an exception instead of returning a partial
				// list.
				if (!(valueOffset + itemLength <= valueBuffer.Length))
                {
					throw new ApplicationException("tlvParse(): _offset + _len > pSeg1.Length");
				}

				Array.Copy(valueBuffer, valueOffset, value, 0, itemLength);
				items.Add(tag, value);
				valueOffset = valueOffset + value.Length;
			}
            return items.Generate(CardDataObjectEncoding.Simple);
		}

        /// <summary>
        /// Returns the module version string.
        /// </summary>
        /// <returns>Version string</returns>
        public string GetVersion()
        {
            // Fixed string, separate from CACC.API_VERSION.
            string version = "1.0.17.321";
            return version;
        }
        
        /// <summary>
        /// Performs SelectObject() operation
        /// </summary>
        /// <param name="objectId">Object ID</param>
        /// <returns>Operation status as boolean</returns>
        public bool SelectObject(byte[] objectId)
        {
			if (m_hCard == null)
			{
				throw new ArgumentNullException();
			}

            // SELECT (INS A4) with P1 02, which in ISO 7816 selects an elementary file under the
            // current directory by its identifier, so the applet is selected first.
            CardCommandAPDU cmdAPDU = new CardCommandAPDU(CACC.CLA, 0xA4, 0x02, 0x00, objectId);
            CardResponseAPDU response = m_hCard.SendCommand(cmdAPDU);
            // Only 9000 counts as success; a 61xx reply returns false and its pending data is not
            // fetched.
            if (response.SW == 0x9000)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Performs SelectApplet() operation.
        /// </summary>
        /// <param name="aid">AID</param>
        /// <returns>Operation status</returns>
		public bool SelectApplet(byte[] aid)
		{
			if (m_hCard == null)
			{
				throw new ArgumentNullException();
			}

			bool ret = false;

			/***********************************************/
			// SELECT applet by AID
			/***********************************************/
			CardCommandAPDU cardCommandAPDU = new CardCommandAPDU(
				CACC.CLA
				, 0xA4
				, 0x04
				, 0
				, aid
				);

			// SELECT with P1 04 selects by AID (DF name).
			CardResponseAPDU cardResponseAPDU = m_hCard.SendCommand(cardCommandAPDU);

			// Both 9000 and 61xx count as selected. For 61xx, the pending response is drained with
			// GET RESPONSE the same way parseBufferResponse does it, and the collected bytes are
			// then dropped.
			if ((cardResponseAPDU.SW1 == 0x61) || (cardResponseAPDU.SW == 0x9000))
            {
                int bufferCount = 0;
                byte[] cardResponseData = cardResponseAPDU.GetData();

                if (cardResponseData != null)
                    bufferCount += cardResponseData.Length;
                
                // The loop ends on the first reply whose SW1 is not 61, and ret is set to true
                // whatever that reply's status was.
                while (cardResponseAPDU.SW1 == 0x61)
                {
                    CardCommandAPDU getResponseAPDU = new CardCommandAPDU(     // GET RESPONSE
                        CACC.CLA, 0xC0, 0, 0, 
                        cardResponseAPDU.SW2
                    );

                    cardResponseAPDU = m_hCard.SendCommand(getResponseAPDU);
                    if ((cardResponseAPDU.SW1 == 0x61) || cardResponseAPDU.SW == 0x9000)
                    {
                        byte[] byteBuff = cardResponseAPDU.GetData();

                        Array.Resize(ref cardResponseData, bufferCount + byteBuff.Length);
                        byteBuff.CopyTo(cardResponseData, bufferCount);
                        bufferCount = cardResponseData.Length;
                    }
                }

                // response obtained
				ret = true;
            }

			return ret;
		}

		~CacCardEdge()
		{
		}
	}

    /// <summary>
    /// Carries a CacCardErrorCode; ToString returns the code's text and its number in place of the
    /// base exception text.
    /// </summary>
    public sealed class CacCardException : ApplicationException
    {
        private CacCardErrorCode m_nErrorCode;

        public CacCardErrorCode ErrorCode
        {
            get { return m_nErrorCode; }
        }

        public CacCardException(CacCardErrorCode nErrorCode)
        {
            m_nErrorCode = nErrorCode;
        }

        public override string ToString()
        {
            string szErrorMessage = "";
            switch (m_nErrorCode)
            {
                case CacCardErrorCode.InternalError:
                    szErrorMessage = "Internal error";
                    break;
                case CacCardErrorCode.UnknownError:
                    szErrorMessage = "Unknown error";
                    break;
                case CacCardErrorCode.NotImplemented:
                    szErrorMessage = "Not Implemented";
                    break;
                // Codes without their own case share the UnknownError text.
                default:
                    szErrorMessage = "Unknown error";
                    break;
            }

            // The code is printed as 8 hex digits, so a code with value 2 shows as 0x00000002.
            return String.Format("CAC ERROR: {0} - error code = 0x{1:X8}", szErrorMessage, (int)m_nErrorCode);
        }
    }

    /// <summary>
    /// Person instance for the data model.
    /// 
    /// Tag 	DESCRIPTION
    /// '01' 	PersonFirstName
    /// '02' 	PersonMiddleName
    /// '03' 	PersonLastName
    /// '04' 	PersonCadencyName
    /// '05' 	PersonIdentifier
    /// '06' 	DateOfBirth
    /// '07' 	SexCategoryCode
    /// '08' 	PersonIdentifierTypeCode
    /// '11' 	BloodTypeCode
    /// '17' 	DoDEDIPersonIdentifier
    /// '18' 	OrganDonor
    /// '62' 	IdentificationCardIssueDate
    /// '63' 	IdentificationCardExpirationDate
    /// '65' 	DateDemographicDataWasLoadedOnChip
    /// '66' 	DateDemographicDataOnChipExpires
    /// '67' 	CardInstanceIdentifier
    /// All others are ignored.
    /// </summary>
	public class CacCardPersonInstance
	{
        /// <summary>
        /// Each field keeps the raw value bytes of one tag and stays null when that tag is missing
        /// or has length zero.
        /// </summary>
        private byte[] m_personFirstName                    = null;
        private byte[] m_personMiddleName                   = null;
        private byte[] m_personLastName                     = null;
        private byte[] m_personCadencyName                  = null;
        private byte[] m_personIdentifier                   = null;
        private byte[] m_dateOfBirth                        = null;
        private byte[] m_sexCategoryCode                    = null;
        private byte[] m_personIdentifierTypeCode           = null;
        private byte[] m_bloodTypeCode                      = null;
        private byte[] m_dodEdiPersonIdentifier             = null;
        private byte[] m_organDonor                         = null;
        private byte[] m_identificationCardIssueDate        = null;
        private byte[] m_identificationCardExpirationDate   = null;
        private byte[] m_dateDemographicDataLoadedOnChip    = null;
        private byte[] m_dateDemographicDataOnChipExpires   = null;
        private byte[] m_cardInstanceIdentifier             = null;
		private byte[] m_data                               = null; // CAC PersonData dump

        /// <summary>
        /// Parses personInstanceData as BER TLVs and keeps the values of the listed tags; it throws
        /// ArgumentNullException for null or empty input.
        /// </summary>
        public CacCardPersonInstance(byte[] personInstanceData)
		{
            m_personFirstName                    = null;
            m_personMiddleName                   = null;
            m_personLastName                     = null;
            m_personCadencyName                  = null;
            m_personIdentifier                   = null;
            m_dateOfBirth                        = null;
            m_sexCategoryCode                    = null;
            m_personIdentifierTypeCode           = null;
            m_bloodTypeCode                      = null;
            m_dodEdiPersonIdentifier             = null;
            m_organDonor                         = null;
            m_identificationCardIssueDate        = null;
            m_identificationCardExpirationDate   = null;
            m_dateDemographicDataLoadedOnChip    = null;
            m_dateDemographicDataOnChipExpires   = null;
            m_cardInstanceIdentifier             = null;
            m_data                               = null;

			int idxStart = 0;
			int TLVs;
			CardDataObject tlv = null;
            if (personInstanceData == null || personInstanceData.Length == 0)
            {
				throw new ArgumentNullException("CacCardPersonInstance()"
				                               , "personInstanceData == null || personInstanceData.Length == 0");
            }
			TLVs = personInstanceData.Length;
			
			while (idxStart < personInstanceData.Length)
			{
				// The loop relies on Parse moving idxStart forward past each object, since
				// idxStart is passed by reference and is the only loop variable.
				tlv = CardDataObject.Parse(personInstanceData, ref idxStart, ref TLVs, CardDataObjectEncoding.BER);

				// A later object with the same tag replaces an earlier one. A zero-length value
				// leaves the field as it was, and unlisted tags are skipped.
				switch (tlv.Tag)
				{
				    case 0x01: if (tlv.Length != 0) m_personFirstName = tlv.Value; break;
				    case 0x02: if (tlv.Length != 0) m_personMiddleName = tlv.Value; break;
				    case 0x03: if (tlv.Length != 0) m_personLastName = tlv.Value; break;
				    case 0x04: if (tlv.Length != 0) m_personCadencyName = tlv.Value; break;
				    case 0x05: if (tlv.Length != 0) m_personIdentifier = tlv.Value; break;
				    case 0x06: if (tlv.Length != 0) m_dateOfBirth = tlv.Value; break;
				    case 0x07: if (tlv.Length != 0) m_sexCategoryCode = tlv.Value; break;
				    case 0x08: if (tlv.Length != 0) m_personIdentifierTypeCode = tlv.Value; break;
				    case 0x11: if (tlv.Length != 0) m_bloodTypeCode = tlv.Value; break;
				    case 0x17: if (tlv.Length != 0) m_dodEdiPersonIdentifier = tlv.Value; break;
				    case 0x18: if (tlv.Length != 0) m_organDonor = tlv.Value; break;
				    case 0x62: if (tlv.Length != 0) m_identificationCardIssueDate = tlv.Value; break;
				    case 0x63: if (tlv.Length != 0) m_identificationCardExpirationDate = tlv.Value; break;
				    case 0x65: if (tlv.Length != 0) m_dateDemographicDataLoadedOnChip = tlv.Value; break;
				    case 0x66: if (tlv.Length != 0) m_dateDemographicDataOnChipExpires = tlv.Value; break;
				    case 0x67: if (tlv.Length != 0) m_cardInstanceIdentifier = tlv.Value; break;
				}
			}

			// The caller's array is kept by reference, not copied, and ToString checks it before
			// listing fields.
			m_data = personInstanceData;
		}

        /// <summary>
        /// Each property returns CardHex.DataToTrace of the raw bytes, or an empty string when the
        /// tag was absent or empty.
        /// </summary>
        public string PersonFirstName { get { return ((m_personFirstName != null) ? (CardHex.DataToTrace(m_personFirstName)) : string.Empty); } }
        public string PersonMiddleName { get { return ((m_personMiddleName != null) ? (CardHex.DataToTrace(m_personMiddleName)) : string.Empty); } }
        public string PersonLastName { get { return ((m_personLastName != null) ? (CardHex.DataToTrace(m_personLastName)) : string.Empty); } }
        public string PersonCadencyName { get { return ((m_personCadencyName != null) ? (CardHex.DataToTrace(m_personCadencyName)) : string.Empty); } }
        public string PersonIdentifier { get { return ((m_personIdentifier != null) ? (CardHex.DataToTrace(m_personIdentifier)) : string.Empty); } }
        public string DateOfBirth { get { return ((m_dateOfBirth != null) ? (CardHex.DataToTrace(m_dateOfBirth)) : string.Empty); } }  
        public string SexCategoryCode { get { return ((m_sexCategoryCode != null) ? (CardHex.DataToTrace(m_sexCategoryCode)) : string.Empty); } }  
        public string PersonIdentifierTypeCode { get { return ((m_personIdentifierTypeCode != null) ? (CardHex.DataToTrace(m_personIdentifierTypeCode)) : string.Empty); } }  
        public string BloodTypeCode { get { return ((m_bloodTypeCode != null) ? (CardHex.DataToTrace(m_bloodTypeCode)) : string.Empty); } }  
        public string DodEdiPersonIdentifier { get { return ((m_dodEdiPersonIdentifier != null) ? (CardHex.DataToTrace(m_dodEdiPersonIdentifier)) : string.Empty); } }  
        public string OrganDonor { get { return ((m_organDonor != null) ? (CardHex.DataToTrace(m_organDonor)) : string.Empty); } }  
        public string IdentificationCardIssueDate { get { return ((m_identificationCardIssueDate != null) ? (CardHex.DataToTrace(m_identificationCardIssueDate)) : string.Empty); } }  
        public string IdentificationCardExpirationDate { get { return ((m_identificationCardExpirationDate != null) ? (CardHex.DataToTrace(m_identificationCardExpirationDate)) : string.Empty); } }  
        public string DateDemographicDataWasLoadedOnChip { get { return ((m_dateDemographicDataLoadedOnChip != null) ? (CardHex.DataToTrace(m_dateDemographicDataLoadedOnChip)) : string.Empty); } }  
        public string DateDemographicDataOnChipExpires { get { return ((m_dateDemographicDataOnChipExpires != null) ? (CardHex.DataToTrace(m_dateDemographicDataOnChipExpires)) : string.Empty); } }  
        public string CardInstanceIdentifier { get { return ((m_cardInstanceIdentifier != null) ? (CardHex.DataToTrace(m_cardInstanceIdentifier)) : string.Empty); } }  

        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(255);
            sb.Append("PersonInstance: ");
            if (m_data == null)
                return sb.ToString();
            // Only non-empty fields are listed, in tag order, each followed by a comma and space,
            // including the last.
            if (this.PersonFirstName.Length > 0) sb.Append("PersonFirstName: " + this.PersonFirstName + ", ");
            if (this.PersonMiddleName.Length > 0) sb.Append("PersonMiddleName: " + this.PersonMiddleName + ", ");
            if (this.PersonLastName.Length > 0) sb.Append("PersonLastName: " + this.PersonLastName + ", ");
            if (this.PersonCadencyName.Length > 0) sb.Append("PersonCadencyName: " + this.PersonCadencyName + ", ");
            if (this.PersonIdentifier.Length > 0) sb.Append("PersonIdentifier: " + this.PersonIdentifier + ", ");
            if (this.DateOfBirth.Length > 0) sb.Append("DateOfBirth: " + this.DateOfBirth + ", ");
            if (this.SexCategoryCode.Length > 0) sb.Append("SexCategoryCode: " + this.SexCategoryCode + ", ");
            if (this.PersonIdentifierTypeCode.Length > 0) sb.Append("PersonIdentifierTypeCode: " + this.PersonIdentifierTypeCode + ", ");
            if (this.BloodTypeCode.Length > 0) sb.Append("BloodTypeCode: " + this.BloodTypeCode + ", ");
            if (this.DodEdiPersonIdentifier.Length > 0) sb.Append("DodEdiPersonIdentifier: " + this.DodEdiPersonIdentifier + ", ");
            if (this.OrganDonor.Length > 0) sb.Append("OrganDonor: " + this.OrganDonor + ", ");
            if (this.IdentificationCardIssueDate.Length > 0) sb.Append("IdentificationCardIssueDate: " + this.IdentificationCardIssueDate + ", ");
            if (this.IdentificationCardExpirationDate.Length > 0) sb.Append("IdentificationCardExpirationDate: " + this.IdentificationCardExpirationDate + ", ");
            if (this.DateDemographicDataWasLoadedOnChip.Length > 0) sb.Append("DateDemographicDataWasLoadedOnChip: " + this.DateDemographicDataWasLoadedOnChip + ", ");
            if (this.DateDemographicDataOnChipExpires.Length > 0) sb.Append("DateDemographicDataOnChipExpires: " + this.DateDemographicDataOnChipExpires + ", ");
            if (this.CardInstanceIdentifier.Length > 0) sb.Append("CardInstanceIdentifier: " + this.CardInstanceIdentifier + ", ");

            return sb.ToString();
        }

        ~CacCardPersonInstance()
		{
		}
	}
} // namespace FendaTra.CardModule.CAC
