/*
 * Lists the byte sequences that identify PIV data objects by tag. Most are three bytes beginning
 * 5F C1, and the third byte tells them apart. CARD_CAPABIILITY_CONTAINER and CHUID are the tags of
 * the data that PivCardCapabilites and PivCardChuid parse. The arrays are static, so every user of
 * a field reads the same array instance.
 */
namespace FendaTra.CardModule.PIV
{
    public static class PIV_OBJECTID
	{
		/// <summary>
		/// PIN_USAGE_POLICY is two bytes long and DISCOVERY_OBJECT is one, so code that handles
		/// these tags must take the length from the array rather than assume three bytes.
		/// </summary>
		public static byte[] PIN_USAGE_POLICY					= new byte[] { 0x5F, 0x2F };
		public static byte[] CARD_CAPABIILITY_CONTAINER			= new byte[] { 0x5F, 0xC1, 0x07 };
		public static byte[] CHUID								= new byte[] { 0x5F, 0xC1, 0x02 };
		public static byte[] CARDHOLDER_FINGERPRINTS			= new byte[] { 0x5F, 0xC1, 0x03 };
		public static byte[] SECURITY_OBJECT					= new byte[] { 0x5F, 0xC1, 0x06 };
		public static byte[] CARDHOLDER_FACIAL_IMAGE			= new byte[] { 0x5F, 0xC1, 0x08 };
		public static byte[] PRINTED_INFORMATION				= new byte[] { 0x5F, 0xC1, 0x09 };
		public static byte[] DISCOVERY_OBJECT					= new byte[] { 0x7E };
		public static byte[] KEY_HISTORY_OBJECT					= new byte[] { 0x5F, 0xC1, 0x0C };
		public static byte[] X509_CARD_AUTHENTICATION			= new byte[] { 0x5F, 0xC1, 0x01 };
		public static byte[] X509_PIV_AUTHENTICATION			= new byte[] { 0x5F, 0xC1, 0x05 };
		public static byte[] X509_DIGITAL_SIGNATURE				= new byte[] { 0x5F, 0xC1, 0x0A };
		public static byte[] X509_KEY_MANAGENMENT				= new byte[] { 0x5F, 0xC1, 0x0B };
		/// <summary>
		/// The twenty retired key management entries take consecutive final bytes, from 0x0D for
		/// the first through 0x20 for the twentieth, so entry n ends in 0x0C + n; for example,
		/// entry 5 ends in 0x11.
		/// </summary>
		public static byte[] X509_KEY_MANAGENMENT1_RETIRED		= new byte[] { 0x5F, 0xC1, 0x0D };
		public static byte[] X509_KEY_MANAGENMENT2_RETIRED		= new byte[] { 0x5F, 0xC1, 0x0E };
		public static byte[] X509_KEY_MANAGENMENT3_RETIRED		= new byte[] { 0x5F, 0xC1, 0x0F };
		public static byte[] X509_KEY_MANAGENMENT4_RETIRED		= new byte[] { 0x5F, 0xC1, 0x10 };
		public static byte[] X509_KEY_MANAGENMENT5_RETIRED		= new byte[] { 0x5F, 0xC1, 0x11 };
		public static byte[] X509_KEY_MANAGENMENT6_RETIRED		= new byte[] { 0x5F, 0xC1, 0x12 };
		public static byte[] X509_KEY_MANAGENMENT7_RETIRED		= new byte[] { 0x5F, 0xC1, 0x13 };
		public static byte[] X509_KEY_MANAGENMENT8_RETIRED		= new byte[] { 0x5F, 0xC1, 0x14 };
		public static byte[] X509_KEY_MANAGENMENT9_RETIRED		= new byte[] { 0x5F, 0xC1, 0x15 };
		public static byte[] X509_KEY_MANAGENMENT10_RETIRED		= new byte[] { 0x5F, 0xC1, 0x16 };
		public static byte[] X509_KEY_MANAGENMENT11_RETIRED		= new byte[] { 0x5F, 0xC1, 0x17 };
		public static byte[] X509_KEY_MANAGENMENT12_RETIRED		= new byte[] { 0x5F, 0xC1, 0x18 };
		public static byte[] X509_KEY_MANAGENMENT13_RETIRED		= new byte[] { 0x5F, 0xC1, 0x19 };
		public static byte[] X509_KEY_MANAGENMENT14_RETIRED		= new byte[] { 0x5F, 0xC1, 0x1A };
		public static byte[] X509_KEY_MANAGENMENT15_RETIRED		= new byte[] { 0x5F, 0xC1, 0x1B };
		public static byte[] X509_KEY_MANAGENMENT16_RETIRED		= new byte[] { 0x5F, 0xC1, 0x1C };
		public static byte[] X509_KEY_MANAGENMENT17_RETIRED		= new byte[] { 0x5F, 0xC1, 0x1D };
		public static byte[] X509_KEY_MANAGENMENT18_RETIRED		= new byte[] { 0x5F, 0xC1, 0x1E };
		public static byte[] X509_KEY_MANAGENMENT19_RETIRED		= new byte[] { 0x5F, 0xC1, 0x1F };
		public static byte[] X509_KEY_MANAGENMENT20_RETIRED		= new byte[] { 0x5F, 0xC1, 0x20 };
		/// <summary>
		/// CARDHOLDER_IRIS_IMAGE continues the run at 0x21, directly after the last retired entry.
		/// </summary>
		public static byte[] CARDHOLDER_IRIS_IMAGE				= new byte[] { 0x5F, 0xC1, 0x21 };
	}
//	class PIV_OBJECTID
}
// namespace
