/*
 * Splits a card capability container, given as one tag-length-value object whose value is a
 * sequence of tagged items, into separate byte arrays and exposes each as a text property. The
 * constructor walks the items once with CardDataObject.Parse and stores the value of each
 * recognised, non-empty item in its own field. The properties read those fields and return hex
 * text or an empty string. ToString joins the non-empty properties into a multi-line report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Subsembly.SmartCard;

namespace FendaTra.CardModule.PIV
{
	// PIV tag 5FC107H (CCCTEMPLATE)

	public class PivCardCapabilites
	{
		/// <summary>
		/// Holds the whole input array; it is set only after every item has been parsed.
		/// </summary>
		byte[] m_vbCardCapabilites = null;
		/// <summary>
		/// Each item field stays null unless an item with its tag and a non-zero length was found;
		/// if a tag appears more than once, the last occurrence wins.
		/// </summary>
		byte[] m_vbDataItem_CardIdentifier = null;
		byte[] m_vbDataItem_CapabilityContainerVersionNumber = null;
		byte[] m_vbDataItem_CapabilityGrammarVersionNumber = null;
		byte[] m_vbDataItem_ApplicationsCardURL = null;
		byte[] m_vbDataItem_PKCS15 = null;
		byte[] m_vbDataItem_RegisteredDataModelNumber = null;
		byte[] m_vbDataItem_AccessControlRuleTable = null;
		byte[] m_vbDataItem_CardAPDUs = null;
		byte[] m_vbDataItem_RedirectionTag = null;
		byte[] m_vbDataItem_CapabilityTuples = null;
		byte[] m_vbDataItem_StatusTuples = null;
		byte[] m_vbDataItem_NextCCC = null;
		byte[] m_vbDataItem_ExtendedApplicationCardURL = null;
		byte[] m_vbDataItem_SecurityObjectBuffer = null;
		byte[] m_vbDataItem_ErrorDetectionCode = null;

		/// <summary>
		/// Throws ArgumentNullException for a null array or one shorter than six bytes. The
		/// caller's array is altered briefly while each item is read, and each altered tag byte is
		/// put back right after that item's Parse call.
		/// </summary>
		public PivCardCapabilites(byte[] cardCapabilityData)
		{
			m_vbCardCapabilites = null;
			m_vbDataItem_CardIdentifier = null;
			m_vbDataItem_CapabilityContainerVersionNumber = null;
			m_vbDataItem_CapabilityGrammarVersionNumber = null;
			m_vbDataItem_ApplicationsCardURL = null;
			m_vbDataItem_PKCS15 = null;
			m_vbDataItem_RegisteredDataModelNumber = null;
			m_vbDataItem_AccessControlRuleTable = null;
			m_vbDataItem_CardAPDUs = null;
			m_vbDataItem_RedirectionTag = null;
			m_vbDataItem_CapabilityTuples = null;
			m_vbDataItem_StatusTuples = null;
			m_vbDataItem_NextCCC = null;
			m_vbDataItem_ExtendedApplicationCardURL = null;
			m_vbDataItem_SecurityObjectBuffer = null;
			m_vbDataItem_ErrorDetectionCode = null;
			int iNextByte = 0;

			if (cardCapabilityData == null || cardCapabilityData.Length < 6) {
				throw new ArgumentNullException("PivCardCapability", "The data passed into this class must be non-zero and");
			}

			int nDataLen = cardCapabilityData.Length;
			// This first Parse reads only the outer object; its value is taken to run to the end
			// of the buffer.
			CardDataObject obj = CardDataObject.Parse(cardCapabilityData, ref iNextByte, ref nDataLen, CardDataObjectEncoding.PRIMITIVE);
			// Jumps to the first inner item by subtracting the outer value's length from the
			// buffer length, which assumes the outer value ends at the buffer's last byte.
			// Example: a 40-byte buffer whose outer length is 37 gives iNextByte 3, just past a
			// three-byte header.
			iNextByte = cardCapabilityData.Length - obj.Length;
			// From here nDataLen starts as the outer value's length and is passed by reference to
			// each inner Parse call, together with the position.
			nDataLen = obj.Length;

			// loop, extracting all the objects
			// Each Parse call moves iNextByte past one item, so the loop ends once the last item
			// has been consumed.
			while (iNextByte < cardCapabilityData.Length) {
				CardDataObject dataObj = null;

				byte tag = cardCapabilityData[iNextByte];		// temporarily disable the constructed bits, for parsing
				int tagOffset = iNextByte;
				// Clearing bit 0x20, the constructed flag in a BER tag byte, lets an item with a
				// constructed tag be read by the same PRIMITIVE-mode Parse call as every other
				// item.
				cardCapabilityData[iNextByte] &= 0xDF;
				dataObj = CardDataObject.Parse(cardCapabilityData, ref iNextByte, ref nDataLen, CardDataObjectEncoding.PRIMITIVE);
				// Putting the saved byte back on the object and in the buffer makes the switch
				// match the tag as it was in the data, and leaves the caller's array as it came
				// in. Example: a tag byte 0xF0 is parsed as 0xD0 but matched as 0xF0.
				dataObj.Tag = tag;
				cardCapabilityData[tagOffset] = tag;

				// Items whose tag matches no case are dropped; the loop still moves past them.
				switch (dataObj.Tag) {
					case (int)PIV_TAG.CARD_IDENTIFIER:
						// A zero-length item leaves the field null, so the properties and ToString
						// treat it the same as a missing item.
						if (dataObj.Length != 0)
							m_vbDataItem_CardIdentifier = dataObj.Value;
						break;

					case (int)PIV_TAG.CAPABILITY_CONTAINER_VERSION_NUMBER:
						if (dataObj.Length != 0)
							m_vbDataItem_CapabilityContainerVersionNumber = dataObj.Value;
						break;

					case (int)PIV_TAG.CAPABILITY_GRAMMAR_VERSION_NUMBER:
						if (dataObj.Length != 0)
							m_vbDataItem_CapabilityGrammarVersionNumber = dataObj.Value;
						break;

					case (int)PIV_TAG.APPLICATIONS_CARD_URL:
						if (dataObj.Length != 0)
							m_vbDataItem_ApplicationsCardURL = dataObj.Value;
						break;

					case (int)PIV_TAG.PKCS_15:
						if (dataObj.Length != 0)
							m_vbDataItem_PKCS15 = dataObj.Value;
						break;

					case (int)PIV_TAG.REGISTERED_DATA_MODEL_NUMBER:
						if (dataObj.Length != 0)
							m_vbDataItem_RegisteredDataModelNumber = dataObj.Value;
						break;

					case (int)PIV_TAG.ACCESS_CONTROL_RULE_TABLE:
						if (dataObj.Length != 0)
							m_vbDataItem_AccessControlRuleTable = dataObj.Value;
						break;

					case (int)PIV_TAG.CARD_APDUS:
						if (dataObj.Length != 0)
							m_vbDataItem_CardAPDUs = dataObj.Value;
						break;

					case (int)PIV_TAG.REDIRECTION_TAG:
						if (dataObj.Length != 0)
							m_vbDataItem_RedirectionTag = dataObj.Value;
						break;

					case (int)PIV_TAG.CAPABILITY_TUPLES:
						if (dataObj.Length != 0)
							m_vbDataItem_CapabilityTuples = dataObj.Value;
						break;

					case (int)PIV_TAG.STATUS_TUPLES:
						if (dataObj.Length != 0)
							m_vbDataItem_StatusTuples = dataObj.Value;
						break;

					case (int)PIV_TAG.NEXT_CCC:
						if (dataObj.Length != 0)
							m_vbDataItem_NextCCC = dataObj.Value;
						break;

					case (int)PIV_TAG.EXTENDED_APPLICATION_CARD_URL:
						if (dataObj.Length != 0)
							m_vbDataItem_ExtendedApplicationCardURL = dataObj.Value;
						break;

					case (int)PIV_TAG.SECURITY_OBJECT_BUFFER:
						if (dataObj.Length != 0)
							m_vbDataItem_SecurityObjectBuffer = dataObj.Value;
						break;
				}
			}

			// now that everything is parsed, keep the original byte array
			m_vbCardCapabilites = cardCapabilityData;
		}

		// property that returns a PIV card capability identifier value
		public string CardIdentifier
		{
			get
			{
				// Each property returns String.Empty for an item that was missing or empty, and
				// ToString uses that as its test for leaving the line out; otherwise the property
				// returns the bytes as hex text from CardHex.FromByteArray.
				if (m_vbDataItem_CardIdentifier == null)
					return String.Empty;
				else
					return CardHex.FromByteArray(m_vbDataItem_CardIdentifier);
			}
		}

		// property that returns a PIV capability container version number value
		public string CapabilityContainerVersionNumber
		{
			get
			{
				if (m_vbDataItem_CapabilityContainerVersionNumber == null)
					return String.Empty;
				else
					return CardHex.FromByteArray(m_vbDataItem_CapabilityContainerVersionNumber);
			}
		}

		// property that returns a PIV capability grammar version number value
		public string CapabilityGrammarVersionNumber
		{
			get
			{
				if (m_vbDataItem_CapabilityGrammarVersionNumber == null)
					return String.Empty;
				else
					return CardHex.FromByteArray(m_vbDataItem_CapabilityGrammarVersionNumber);
			}
		}

		// property that returns a PIV applications card url value
		public string ApplicationsCardURL
		{
			get
			{
				// Unlike the other properties, this one formats its bytes with CardHex.DataToTrace
				// instead of CardHex.FromByteArray.
				if (m_vbDataItem_ApplicationsCardURL == null)
					return String.Empty;
				else
					return CardHex.DataToTrace(m_vbDataItem_ApplicationsCardURL);
			}
		}

		// property that returns a PIV pkcs15 identifier value
		public string PKCS15
		{
			get
			{
				if (m_vbDataItem_PKCS15 == null)
					return String.Empty;
				else
					return CardHex.FromByteArray(m_vbDataItem_PKCS15);
			}
		}

		// property that returns a registration data model number value
		public string RegisteredDataModelNumber
		{
			get
			{
				if (m_vbDataItem_RegisteredDataModelNumber == null)
					return String.Empty;
				else
					return CardHex.FromByteArray(m_vbDataItem_RegisteredDataModelNumber);
			}
		}

		// property that returns a PIV access control rule table value
		public string AccessControlRuleTable
		{
			get
			{
				if (m_vbDataItem_AccessControlRuleTable == null)
					return String.Empty;
				else
					return CardHex.FromByteArray(m_vbDataItem_AccessControlRuleTable);
			}
		}

		// property that returns a card APDU value
		public string CardAPDUs
		{
			get
			{
				if (m_vbDataItem_CardAPDUs == null)
					return String.Empty;
				else
					return CardHex.FromByteArray(m_vbDataItem_CardAPDUs);
			}
		}

		// property that returns a redirection tag value
		public string RedirectionTag
		{
			get
			{
				if (m_vbDataItem_RedirectionTag == null)
					return String.Empty;
				else
					return CardHex.FromByteArray(m_vbDataItem_RedirectionTag);
			}
		}

		// property that returns a capability tuple value
		public string CapabilityTuples
		{
			get
			{
				if (m_vbDataItem_CapabilityTuples == null)
					return String.Empty;
				else
					return CardHex.FromByteArray(m_vbDataItem_CapabilityTuples);
			}
		}

		// property that returns a status tuple value
		public string StatusTuples
		{
			get
			{
				if (m_vbDataItem_StatusTuples == null)
					return String.Empty;
				else
					return CardHex.FromByteArray(m_vbDataItem_StatusTuples);
			}
		}

		// property that returns a next CCC value
		public string NextCCC
		{
			get
			{
				if (m_vbDataItem_NextCCC == null)
					return String.Empty;
				else
					return CardHex.FromByteArray(m_vbDataItem_NextCCC);
			}
		}

		// property that returns an extended applications card URL value
		public string ExtendedApplicationCardURL
		{
			get
			{
				if (m_vbDataItem_ExtendedApplicationCardURL == null)
					return String.Empty;
				else
					return CardHex.FromByteArray(m_vbDataItem_ExtendedApplicationCardURL);
			}
		}

		// property that returns a security object buffer value
		public string SecurityObjectBuffer
		{
			get
			{
				if (m_vbDataItem_SecurityObjectBuffer == null)
					return String.Empty;
				else
					return CardHex.FromByteArray(m_vbDataItem_SecurityObjectBuffer);
			}
		}

		// property that returns a error detection code value
		public string ErrorDetectionCode
		{
			get
			{
				if (m_vbDataItem_ErrorDetectionCode == null)
					return String.Empty;
				else
					return CardHex.FromByteArray(m_vbDataItem_ErrorDetectionCode);
			}
		}

		/// <summary>
		/// Generates a string containing the data items found in the PIV card capability container
		/// </summary>
		/// <returns>
		/// A <see cref="System.String"/>
		/// </returns>
		public override string ToString()
		{
			// Every appended line ends with "\n", the header included, so there is always one
			// trailing character to remove before returning.
			StringBuilder sModes = new StringBuilder (255);

			sModes.Append ("PIV Card Capabilities: \n");

			// m_vbCardCapabilites is set as the constructor's last step, so this branch runs for
			// any instance whose constructor completed.
			if (m_vbCardCapabilites != null) {
				if (CardIdentifier.Length > 0)
					sModes.Append ("Card Identifier: " + CardIdentifier + "\n");

				if (CapabilityContainerVersionNumber.Length > 0)
					sModes.Append ("Capability Container Version Number: " + CapabilityContainerVersionNumber + "\n");

				if (CapabilityGrammarVersionNumber.Length > 0)
					sModes.Append ("CapabilityGrammarVersionNumber: " + CapabilityGrammarVersionNumber + "\n");

				if (ApplicationsCardURL.Length > 0)
					sModes.Append ("ApplicationsCardURL: " + ApplicationsCardURL + "\n");

				if (PKCS15.Length > 0)
					sModes.Append ("PKCS15: " + PKCS15 + "\n");

				if (RegisteredDataModelNumber.Length > 0) {
					sModes.Append ("Registered Data Model Number: " + RegisteredDataModelNumber);
					// The test compares the formatted text, so it succeeds only when the property
					// returns exactly "10"; any other value is labelled as a deployed application.
					if (RegisteredDataModelNumber.Equals ("10")) {
						sModes.Append (" (PIV Card Application)");
					} else {
						sModes.Append (" (Deployed Application)");
					}

					sModes.Append ("\n");
				}

				if (AccessControlRuleTable.Length > 0)
					sModes.Append ("AccessControlRuleTable: " + AccessControlRuleTable + "\n");

				if (CardAPDUs.Length > 0)
					sModes.Append ("Card APDUs: " + CardAPDUs + "\n");

				if (RedirectionTag.Length > 0)
					sModes.Append ("Redirection Tag: " + RedirectionTag + "\n");

				if (CapabilityTuples.Length > 0)
					sModes.Append ("CapabilityTuples: " + CapabilityTuples + "\n");

				if (StatusTuples.Length > 0)
					sModes.Append ("Status Tuples: " + StatusTuples + "\n");

				if (NextCCC.Length > 0)
					sModes.Append ("Next CCC: " + NextCCC + "\n");

				if (ExtendedApplicationCardURL.Length > 0)
					sModes.Append ("Extended Application Card URL: " + ExtendedApplicationCardURL + "\n");

				if (SecurityObjectBuffer.Length > 0)
					sModes.Append ("Security Object Buffer: " + SecurityObjectBuffer + "\n");

				if (ErrorDetectionCode.Length > 0)
					sModes.Append ("Error Detection Code: " + ErrorDetectionCode + "\n");
			}

			//remove trailing "\n"
			sModes.Remove (sModes.Length - 1, 1);
			// With no items found, the result is just the header without its newline: "PIV Card
			// Capabilities: ".
			return sModes.ToString ();
		}

		~PivCardCapabilites()
		{
		}
	}
}
