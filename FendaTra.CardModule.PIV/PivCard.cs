namespace FendaTra.CardModule.PIV
{
	/// <summary>
	/// Key references of the PIV card application (SP 800-73-4, part 1, table 4b).
	/// </summary>
	public static class PivCard
	{
		/// <summary>
		/// The four main key slots are not consecutive. Code that walks slots must list them rather
		/// than count from 0x9a.
		/// </summary>
		public const byte KEY_REFERENCE_PIV_AUTHENTICATION	= 0x9a;
		public const byte KEY_REFERENCE_DIGITAL_SIGNATURE	= 0x9c;
		public const byte KEY_REFERENCE_KEY_MANAGEMENT		= 0x9d;
		public const byte KEY_REFERENCE_CARD_AUTHENTICATION	= 0x9e;

		/// <summary>
		/// The twenty retired slots run consecutively from 0x82 to 0x95, so retired slot n is 0x81
		/// + n. For example, slot 20 is 0x81 + 0x14 = 0x95.
		/// </summary>
		public const byte KEY_REFERENCE_RETIRED_X509_1		= 0x82;
		public const byte KEY_REFERENCE_RETIRED_X509_2		= 0x83;
		public const byte KEY_REFERENCE_RETIRED_X509_3		= 0x84;
		public const byte KEY_REFERENCE_RETIRED_X509_4		= 0x85;
		public const byte KEY_REFERENCE_RETIRED_X509_5		= 0x86;
		public const byte KEY_REFERENCE_RETIRED_X509_6		= 0x87;
		public const byte KEY_REFERENCE_RETIRED_X509_7		= 0x88;
		public const byte KEY_REFERENCE_RETIRED_X509_8		= 0x89;
		public const byte KEY_REFERENCE_RETIRED_X509_9		= 0x8a;
		public const byte KEY_REFERENCE_RETIRED_X509_10		= 0x8b;
		public const byte KEY_REFERENCE_RETIRED_X509_11		= 0x8c;
		public const byte KEY_REFERENCE_RETIRED_X509_12		= 0x8d;
		public const byte KEY_REFERENCE_RETIRED_X509_13		= 0x8e;
		public const byte KEY_REFERENCE_RETIRED_X509_14		= 0x8f;
		public const byte KEY_REFERENCE_RETIRED_X509_15		= 0x90;
		public const byte KEY_REFERENCE_RETIRED_X509_16		= 0x91;
		public const byte KEY_REFERENCE_RETIRED_X509_17		= 0x92;
		public const byte KEY_REFERENCE_RETIRED_X509_18		= 0x93;
		public const byte KEY_REFERENCE_RETIRED_X509_19		= 0x94;
		public const byte KEY_REFERENCE_RETIRED_X509_20		= 0x95;
	}
}
