using System;
using System.Text;
using Subsembly.SmartCard;

using FendaTra;
using FendaTra.CardModule;

namespace FendaTra.CardModule.PIV
{
    /// <summary>
    /// Class definitions for the PIVcardModule access to the Printed Information data object
    /// </summary>
    public class PivCardPrintedInformation
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="printedInformationData">byte array containing the Printed Information file content</param>
        public PivCardPrintedInformation(byte[] printedInformationData)
        {

            // Every data item starts as null. An item whose tag is absent or has zero length stays
            // null, and its property then returns an empty string.
            m_vbPrintedInformation = null;
            m_vbDataItem_Name = null;
            m_vbDataItem_EmployeeAffiliation = null;
            m_vbDataItem_EmployeeAffiliation_Line2 = null;
            m_vbDataItem_ExpirationDate = null;
            m_vbDataItem_AgencyCardSerialNumber = null;
            m_vbDataItem_IssuerIdentification = null;
            m_vbDataItem_OrganizationAffiliation_Line1 = null;
            m_vbDataItem_OrganizationAffiliation_Line2 = null;

            int start = 0; // Parsing the data 
            int length = 0; // Length of parsed output

            // An empty array is rejected the same way as null, so parsing always has at least one
            // byte to work on.
            if (printedInformationData == null || printedInformationData.Length == 0)
            {
                throw new ArgumentNullException("Printed Information data", "The data passed into this class must be non-zero");
            }
            length = printedInformationData.Length;

            // The first Parse starts at offset 0 and reads the whole array as one outer BER
            // object; its value holds the individual printed items.
            CardDataObject cardDataOuter = CardDataObject.Parse(printedInformationData, ref start, ref length, CardDataObjectEncoding.BER);

            // This skips the outer tag and length bytes by assuming the outer object ends exactly
            // at the last byte of the array. Example: 100 bytes with an outer value of 96 bytes
            // gives start = 4, the first inner tag.
            start = printedInformationData.Length - cardDataOuter.Length;
            // From here, length starts as the size of the outer value and is handed to every inner
            // Parse by reference.
            length = cardDataOuter.Length;

            /** go through the document and pull out items and values */
            while (start < printedInformationData.Length)
            {
                // The loop runs until start reaches the end of the array, so every byte after the
                // outer header is read as part of some inner item.
                CardDataObject cardData = null;

                // clear the constructed bit (0x20) of the tag for parsing reasons
                byte tmp = printedInformationData[start];
                // The tag byte is changed in the caller's array for the duration of one Parse
                // call; saveIndex remembers where to put it back.
                int saveIndex = start;

                printedInformationData[start] &= 0xDF;

                // parse the PIV data object
                cardData = CardDataObject.Parse(printedInformationData, ref start, ref length, CardDataObjectEncoding.BER);
                // Restoring the unmasked tag matters for tags with bit 0x20 set: the error
                // detection code 0xFE parses as 0xDE and would otherwise miss its case.
                cardData.Tag = tmp;
                // Putting the original byte back leaves the array kept below, which is also the
                // caller's array, holding the card data unchanged.
                printedInformationData[saveIndex] = tmp;

                switch ((PIV_TAG)(byte)cardData.Tag)
                {
                    case PIV_TAG.NAME:
                        // A zero-length item is ignored rather than stored as an empty array. If a
                        // tag occurs twice, the later non-empty value replaces the earlier one.
                        if (cardData.Length > 0)
                            m_vbDataItem_Name = cardData.Value;
                        break;
                    case PIV_TAG.EMPLOYEE_AFFILIATION:
                        if (cardData.Length > 0)
                            m_vbDataItem_EmployeeAffiliation = cardData.Value;
                        break;
                    case PIV_TAG.EMPLOYEE_AFFILIATION_LINE2:
                        if (cardData.Length > 0)
                            m_vbDataItem_EmployeeAffiliation_Line2 = cardData.Value;
                        break;
                    case PIV_TAG.EXPIRATION_DATE:
                        if (cardData.Length > 0)
                            m_vbDataItem_ExpirationDate = cardData.Value;
                        break;
                    case PIV_TAG.AGENCY_CARD_SERIAL_NUMBER:
                        if (cardData.Length > 0)
                            m_vbDataItem_AgencyCardSerialNumber = cardData.Value;
                        break;
                    case PIV_TAG.ISSUER_IDENTIFICATION:
                        if (cardData.Length > 0)
                            m_vbDataItem_IssuerIdentification = cardData.Value;
                        break;
                    case PIV_TAG.ORGANIZATION_AFFILIATIOIN:
                        if (cardData.Length > 0)
                            m_vbDataItem_OrganizationAffiliation_Line1 = cardData.Value;
                        break;
                    case PIV_TAG.ORGANIZATION_AFFILIATIOIN_LINE2:
                        if (cardData.Length > 0)
                            m_vbDataItem_OrganizationAffiliation_Line2 = cardData.Value;
                        break;
                    // The error detection code carries nothing that is kept. Tags not listed fall
                    // through the switch and are skipped too.
                    case PIV_TAG.ERROR_DETECTION_CODE:
                        break;

                }
                if (cardData.Length > 0)
                {
                    // do nothing for now, the tags have already been parsed
                }
                else
                {
                    if ((byte)cardData.Tag == 0xFE || (byte)cardData.Tag == 0x07 || (byte)cardData.Tag == 0x08)
                    {
                        // eat up 254's and 7's and 8's
                    }
                    else
                    {
                    }
                }
            }
            // This keeps a reference to the caller's array, not a copy. It is set only after the
            // whole loop finishes.
            m_vbPrintedInformation = printedInformationData;
        }
        #region PRINTED INFORMATION DATA
        /// <summary>
        /// Retrieves the Printed Information NAME data item as string. If the Printed Information is missing the NAME data item, the return is an empty string.
        /// SP800-73-4 Mandatory
        /// </summary>
        public string Name
        {
            get
            {
                // The result is never null: missing or zero-length items give an empty string, and
                // all the properties below follow the same rule.
                if (m_vbDataItem_Name == null)
                {
                    return string.Empty;
                }
                else
                {
                    return CardHex.DataToTrace(m_vbDataItem_Name);
                }
            }
        }
        /// <summary>
        /// Retrieves the Printed Information EMPLOYEE_AFFILIATION data item as string. If the Printed Information is missing the EMPLOYEE_AFFILIATION data item, the return is an empty string.
        /// SP800-73-4 Mandatory
        /// </summary>
        public string EmployeeAffiliation
        {
            get
            {
                if (m_vbDataItem_EmployeeAffiliation == null)
                {
                    return string.Empty;
                }
                else
                {
                    return CardHex.DataToTrace(m_vbDataItem_EmployeeAffiliation);
                }
            }
        }
        /// <summary>
        /// Retrieves the Printed Information Employee_Affiliation_Line2 data item as string. If the Printed Information is missing the Employee_Affiliation_Line2 data item, the return is an empty string.
        /// SP800-73-4 conditional.
        /// </summary>
        public string EmployeeAffiliation_Line2
        {
            get
            {
                if (m_vbDataItem_EmployeeAffiliation_Line2 == null)
                {
                    return string.Empty;
                }
                else
                {
                    return CardHex.DataToTrace(m_vbDataItem_EmployeeAffiliation_Line2);
                }
            }
        }
        /// <summary>
        /// Retrieves the Printed Information EXPIRATION_DATE data item as string. If the Printed Information is missing the EXPIRATION_DATE data item, the return is an empty string.
        /// SP800-73-4 Conditional.
        /// </summary>
        public string ExpirationDate
        {
            get
            {
                if (m_vbDataItem_ExpirationDate == null)
                {
                    return string.Empty;
                }
                else
                {
                    return CardHex.DataToTrace(m_vbDataItem_ExpirationDate);
                }
            }
        }
        /// <summary>
        /// Retrieves the Printed Information AGENCY_CARD_SERIAL_NUMBER data item as string. If the Printed Information is missing the AGENCY_CARD_SERIAL_NUMBER data item, the return is an empty string.
        /// SP800-73-4 Mandatory
        /// </summary>
        public string AgencyCardSerialNumber
        {
            get
            {
                if (m_vbDataItem_AgencyCardSerialNumber == null)
                {
                    return string.Empty;
                }
                else
                {
                    return CardHex.DataToTrace(m_vbDataItem_AgencyCardSerialNumber);
                }
            }
        }
        /// <summary>
        /// Retrieves the Printed Information ISSUER_IDENTIFICATION data item as string. If the Printed Information is missing the ISSUER_IDENTIFICATION data item, the return is an empty string.
        /// SP800-73-4 Optional
        /// </summary>
        public string IssuerIdentification
        {
            get
            {
                if (m_vbDataItem_IssuerIdentification == null)
                {
                    return string.Empty;
                }
                else
                {
                    return CardHex.DataToTrace(m_vbDataItem_IssuerIdentification);
                }
            }
        }
        /// <summary>
        /// Retrieves the Printed Information ORGANIZATION_AFFILIATION_LINE1 data item as string. If the Printed Information is missing the ORGANIZATION_AFFILIATION_LINE1 data item, the return is an empty string.
        /// SP800-73-4 Optional.
        /// </summary>
        public string OrganizationAffiliation_Line1
        {
            get
            {
                if (m_vbDataItem_OrganizationAffiliation_Line1 == null)
                {
                    return string.Empty;
                }
                else
                {
                    return CardHex.DataToTrace(m_vbDataItem_OrganizationAffiliation_Line1);
                }
            }
        }
        /// <summary>
        /// Retrieves the Printed Information ORGANIZATION_AFFILIATION_LINE2 data item as string. If the Printed Information is missing the ORGANIZATION_AFFILIATION_LINE2 data item, the return is an empty string.
        /// SP800-73-4 Optional.
        /// </summary>
        public string OrganizationAffiliation_Line2
        {
            get
            {
                if (m_vbDataItem_OrganizationAffiliation_Line2 == null)
                {
                    return string.Empty;
                }
                else
                {
                    return CardHex.DataToTrace(m_vbDataItem_OrganizationAffiliation_Line2);
                }
            }
        }

        #endregion
        #region FIELD_DEF_SETUP
        // Private field definitions

        private byte[] m_vbPrintedInformation = null;
        private byte[] m_vbDataItem_Name = null;
        private byte[] m_vbDataItem_EmployeeAffiliation = null;
        private byte[] m_vbDataItem_EmployeeAffiliation_Line2 = null;
        private byte[] m_vbDataItem_ExpirationDate = null;
        private byte[] m_vbDataItem_AgencyCardSerialNumber = null;
        private byte[] m_vbDataItem_IssuerIdentification = null;
        private byte[] m_vbDataItem_OrganizationAffiliation_Line1 = null;
        private byte[] m_vbDataItem_OrganizationAffiliation_Line2 = null;
       
        #endregion
        /// <summary>
        /// Converts the Printed Information data to a tracing string containing all available fields.
        /// </summary>
        /// <returns>Returns a string containing all parsed data fields.</returns>
        /// 
        public override string ToString()
        {
            // 255 is only the starting capacity; the builder grows when the fields are longer.
            StringBuilder s = new StringBuilder(255);
            s.Append("PIV Card - Printed Information: \n");

            if (m_vbPrintedInformation != null)
            {
                // A field whose property is an empty string, meaning the item was absent or had
                // zero length, is left out of the text.
                if( Name.Length> 0) s.Append("Name: "+Name+"\n");
                if( EmployeeAffiliation.Length > 0) s.Append("Employee Affiliation: "+EmployeeAffiliation+"\n");
                if( EmployeeAffiliation_Line2.Length > 0) s.Append("Employee Affiliation (line 2): "+EmployeeAffiliation_Line2+"\n");
                if( ExpirationDate.Length > 0) s.Append("Expiration Date: "+ExpirationDate+"\n");
                if( AgencyCardSerialNumber.Length > 0) s.Append("Agency Card Serial Number: "+AgencyCardSerialNumber+"\n");
                if( IssuerIdentification.Length > 0) s.Append("Issuer Identification: "+IssuerIdentification+"\n");
                if( OrganizationAffiliation_Line1.Length > 0) s.Append("Organization Affiliation (line 1): "+OrganizationAffiliation_Line1+"\n");
                if( OrganizationAffiliation_Line2.Length > 0) s.Append("Organization Affiliation (line 2): "+OrganizationAffiliation_Line2+"\n");
            }
            return s.ToString();
        } // End of ToString()

        /// <summary>
        /// PivCardPrintedInformation Destructor
        /// </summary>
        ~PivCardPrintedInformation()
        {

        } // End of Destructor

    } // End of the PivCardPrintedInformation class definition

} //  End of the FendaTra namespace
