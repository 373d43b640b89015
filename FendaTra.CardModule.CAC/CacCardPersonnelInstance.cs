/*
 * Parses a personnel-instance block from a card, a run of tag-length data objects, into up to nine
 * optional byte fields, one per recognised tag. The constructor walks the buffer once with
 * Subsembly's CardDataObject.Parse. It keeps the value of each known tag whose value is non-empty
 * and passes over other tags. Each public property renders its field through CardHex.DataToTrace,
 * or returns an empty string when the tag was absent or empty. ToString builds a one-line summary
 * from those properties.
 */
namespace FendaTra.CardModule.CAC
{
	public class CacCardPersonnelInstance
	{
		/// <summary>
		/// Each code field stays null unless its tag appears with a non-empty value; the matching
		/// property turns null into an empty string.
		/// </summary>
		private byte[] m_DoDContractorFunctionCode = null;
		private byte[] m_USGovernmentAgencySubagencyCode = null;

		private byte[] m_BranchOfServiceCode = null;

		private byte[] m_PayGradeCode = null;

		private byte[] m_RankCode = null;

		private byte[] m_PersonnelCategoryCode = null;

		private byte[] m_NonUSGovernmentAgencySubagencyCode = null;

		private byte[] m_PayPlanCode = null;

		private byte[] m_PersonnelEntitlementConditionCode = null;

		/// <summary>
		/// Holds the whole input buffer, assigned only after the parse loop finishes; ToString
		/// returns just its header when this is null.
		/// </summary>
		private byte[] m_Data = null;

		/// <summary>
		/// Throws ArgumentNullException for a null or zero-length buffer before any parsing starts.
		/// Any exception from CardDataObject.Parse on malformed input propagates out of the
		/// constructor, so no instance is created.
		/// </summary>
		public CacCardPersonnelInstance(byte[] personnelInstanceData)
		{
			m_DoDContractorFunctionCode = null;
			m_USGovernmentAgencySubagencyCode = null;
			m_BranchOfServiceCode = null;
			m_PayGradeCode = null;
			m_RankCode = null;
			m_PersonnelCategoryCode = null;
			m_NonUSGovernmentAgencySubagencyCode = null;
			m_PayPlanCode = null;
			m_PersonnelEntitlementConditionCode = null;
			m_Data = null;

			int position = 0;
			if ((personnelInstanceData == null) || (personnelInstanceData.Length == 0))
			{
				throw new System.ArgumentNullException("personnelInstanceData", "Required data member is missing or null");
			}
			// Parse advances position and lowers remainingBytes through its ref arguments, and
			// that is what moves the loop forward. For example, with a 10-byte buffer the loop
			// ends once Parse has moved position to 10.
			int remainingBytes = personnelInstanceData.Length;
			for (int iteration = 0; position < personnelInstanceData.Length; iteration++)
			{
				int start = position;
				Subsembly.SmartCard.CardDataObject cardDataObject = null;
				cardDataObject = Subsembly.SmartCard.CardDataObject.Parse(personnelInstanceData, ref position, ref remainingBytes, Subsembly.SmartCard.CardDataObjectEncoding.TagLength);
				// Tags not listed here are still parsed, which moves position past them, and then
				// ignored. If a tag repeats, a later non-empty value replaces the earlier one, and
				// an empty value never clears a value set before.
				switch (cardDataObject.Tag)
				{
					// DoD Contractor Functional Code
					case 0x19:
					{
						// A zero-length element leaves the field null, so its property returns an
						// empty string and ToString leaves it out.
						if (cardDataObject.Length != 0)
						{
							m_DoDContractorFunctionCode = cardDataObject.Value;
						}
						break;
					}

					// U.S. Government Agency/Sub-Agency Code
					case 0x20:
					{
						if (cardDataObject.Length != 0)
						{
							m_USGovernmentAgencySubagencyCode = cardDataObject.Value;
						}
						break;
					}

					// Branch of Service
					case 0x24:
					{
						if (cardDataObject.Length != 0)
						{
							m_BranchOfServiceCode = cardDataObject.Value;
						}
						break;
					}

					// Pay Grade
					case 0x25:
					{
						if (cardDataObject.Length != 0)
						{
							m_PayGradeCode = cardDataObject.Value;
						}
						break;
					}

					// Rank
					case 0x26:
					{
						if (cardDataObject.Length != 0)
						{
							m_RankCode = cardDataObject.Value;
						}
						break;
					}

					// Personnel Category Code
					case 0x34:
					{
						if (cardDataObject.Length != 0)
						{
							m_PersonnelCategoryCode = cardDataObject.Value;
						}
						break;
					}

					// Non-U.S. Government Agency/Sub-Agency Code
					case 0x35:
					{
						if (cardDataObject.Length != 0)
						{
							m_NonUSGovernmentAgencySubagencyCode = cardDataObject.Value;
						}
						break;
					}

					// Pay Plan Code
					case 0x36:
					{
						if (cardDataObject.Length != 0)
						{
							m_PayPlanCode = cardDataObject.Value;
						}
						break;
					}

					// Personnel Entitlement Condition Type(s) Code
					case 0xD3:
					{
						if (cardDataObject.Length != 0)
						{
							m_PersonnelEntitlementConditionCode = cardDataObject.Value;
						}
						break;
					}
				}
			}
			// Set last, so it is assigned only when every element parsed without an exception.
			m_Data = personnelInstanceData;
		}

		/// <summary>
		/// Returns the value bytes as rendered by CardHex.DataToTrace, or an empty string when the
		/// tag was missing or had no value. Every other code property below follows the same
		/// pattern on its own field.
		/// </summary>
		public string DoDContractorFunctionCode
		{
			get
			{
				if (m_DoDContractorFunctionCode == null)
				{
					return string.Empty;
				}
				return Subsembly.SmartCard.CardHex.DataToTrace(m_DoDContractorFunctionCode);
			}
		}

		public string USGovernmentAgencySubagencyCode
		{
			get
			{
				if (m_USGovernmentAgencySubagencyCode == null)
				{
					return string.Empty;
				}
				return Subsembly.SmartCard.CardHex.DataToTrace(m_USGovernmentAgencySubagencyCode);
			}
		}

		public string BranchOfServiceCode
		{
			get
			{
				if (m_BranchOfServiceCode == null)
				{
					return string.Empty;
				}
				return Subsembly.SmartCard.CardHex.DataToTrace(m_BranchOfServiceCode);
			}
		}

		public string PayGradeCode
		{
			get
			{
				if (m_PayGradeCode == null)
				{
					return string.Empty;
				}
				return Subsembly.SmartCard.CardHex.DataToTrace(m_PayGradeCode);
			}
		}

		public string RankCode
		{
			get
			{
				if (m_RankCode == null)
				{
					return string.Empty;
				}
				return Subsembly.SmartCard.CardHex.DataToTrace(m_RankCode);
			}
		}

		public string PersonnelCategoryCode
		{
			get
			{
				if (m_PersonnelCategoryCode == null)
				{
					return string.Empty;
				}
				return Subsembly.SmartCard.CardHex.DataToTrace(m_PersonnelCategoryCode);
			}
		}

		public string NonUSGovernmentAgencySubagencyCode
		{
			get
			{
				if (m_NonUSGovernmentAgencySubagencyCode == null)
				{
					return string.Empty;
				}
				return Subsembly.SmartCard.CardHex.DataToTrace(m_NonUSGovernmentAgencySubagencyCode);
			}
		}

		public string PayPlanCode
		{
			get
			{
				if (m_PayPlanCode == null)
				{
					return string.Empty;
				}
				return Subsembly.SmartCard.CardHex.DataToTrace(m_PayPlanCode);
			}
		}

		public string PersonnelEntitlementConditionCode
		{
			get
			{
				if (m_PersonnelEntitlementConditionCode == null)
				{
					return string.Empty;
				}
				return Subsembly.SmartCard.CardHex.DataToTrace(m_PersonnelEntitlementConditionCode);
			}
		}

		/// <summary>
		/// Starts with a fixed header, then appends one labelled piece for each non-empty property,
		/// in field order. Absent properties add nothing, so a block with only tag 0x25 yields the
		/// header plus a single PayGradeCode piece.
		/// </summary>
		public override string ToString()
		{
			System.Text.StringBuilder builder = new System.Text.StringBuilder(255);
			builder.Append("-= CacCardPersonnelInstance Data Elements =-");
			if (m_Data == null)
			{
				return builder.ToString();
			}
			// The rendered code is compared with the literal strings LA0 through LA4 to pick a
			// description in parentheses. Any other rendering is followed by (Not Valid).
			if (DoDContractorFunctionCode.Length > 0)
			{
				builder.Append(" DoDContractorFunctionCode:" + DoDContractorFunctionCode);
				if(DoDContractorFunctionCode == "LA0")
				{
					builder.Append("(Blank)");
				}
				else
				{
					if(DoDContractorFunctionCode == "LA1")
					{
					builder.Append("(Employee)");
					}
					else
					{
						if(DoDContractorFunctionCode == "LA2")
						{
						builder.Append("(Regular Contractor - includes contractual agreement between government and contractor)");
						}
						else
						{
							if(DoDContractorFunctionCode == "LA3")
							{
							builder.Append("(Vendor Representative)");
							}
							else
							{
								if(DoDContractorFunctionCode == "LA4")
								{
								builder.Append("(Gratuitous Help)");
								}
								else
								{
									builder.Append("(Not Valid)");
								}
							}
						}
					}
				}
			}

			// Each remaining property is appended only when non-empty, as a leading label, its
			// rendered value and a trailing space.
			if (USGovernmentAgencySubagencyCode.Length > 0)
				builder.Append(" USGovernmentAgencySubagencyCode: (" + USGovernmentAgencySubagencyCode + " ");

			if (BranchOfServiceCode.Length > 0)
				builder.Append(" BranchOfServiceCode: " + BranchOfServiceCode + " ");

			if (PayGradeCode.Length > 0)
				builder.Append(" PayGradeCode:" + PayGradeCode + " ");

			if (RankCode.Length > 0)
				builder.Append(" RankCode: (" + RankCode + " ");

			if (PersonnelCategoryCode.Length > 0)
				builder.Append(" PersonnelCategoryCode: " + PersonnelCategoryCode + " ");

			if (NonUSGovernmentAgencySubagencyCode.Length > 0)
				builder.Append(" NonUSGovernmentAgencySubagencyCode: (" + NonUSGovernmentAgencySubagencyCode + " ");

			if (PayPlanCode.Length > 0)
				builder.Append(" PayPlanCode: (" + PayPlanCode + " ");

			if (PersonnelEntitlementConditionCode.Length > 0)
				builder.Append(" PersonnelEntitlementConditionCode:(" + PersonnelEntitlementConditionCode + " ");

			return builder.ToString();
		}

		~CacCardPersonnelInstance()
		{
		}
	}
}
