/*
 * Holds the byte values this library uses to build PIV card commands: instruction codes, class
 * bytes, algorithm identifiers, key references, tags for authentication data, and the application
 * and registered identifiers used to address a card application. All entries are static members
 * shared across the library.
 */
namespace FendaTra.CardModule.PIV
{
	/// <summary>
	/// Constants whose definitions are specific to PIV card applications, but limited to this library.
	/// </summary>
	public static class PIVC
	{

        public const string API_VERSION = "FendaTra.CardModule.PIV rev. 15JUL2019";

		// definitions from PIV Card platform specification
		public const byte INS_CHANGE_REFERENCE_DATA		= 0x24;
		public const byte INS_GENERAL_AUTHENTICATE		= 0x87;
		public const byte INS_GENERATE_ASYMMETRIC_KEY_PAIR	= 0x47;
		public const byte INS_GET_DATA					= 0xcb;
		public const byte INS_PUT_DATA					= 0xdb;

		/// <summary>
		/// CLA_CHAINING differs from CLA only in bit 0x10, which under ISO 7816-4 marks a command
		/// as one part of a chain that is not yet the last.
		/// </summary>
		public const byte CLA							= 0x00;
		public const byte CLA_CHAINING					= 0x10;

		public const byte ALGOID_DEFAULT				= 0x00;
		public const byte ALGOID_TDES_3KEY_ECB			= 0x03;
		public const byte ALGOID_RSA1024				= 0x06;
		public const byte ALGOID_RSA2048				= 0x07;
		public const byte ALGOID_AES128_ECB				= 0x08;
		public const byte ALGOID_AES192_ECB				= 0x0a;
		public const byte ALGOID_AES256_ECB				= 0x0c;
		public const byte ALGOID_ECC_P256				= 0x11;
		public const byte ALGOID_ECC_P384				= 0x14;

		public const byte KEYTYPE_PIV_SECURE_MESSAGING						= 0x04;
		public const byte KEYTYPE_PIV_AUTHENTICATION						= 0x9a;
		public const byte KEYTYPE_PIV_CARD_APPLICATION_ADMINISTRATION		= 0x9b;
		public const byte KEYTYPE_DIGITAL_SIGNATURE							= 0x9c;
		public const byte KEYTYPE_KEY_MANAGEMENT							= 0x9d;
		public const byte KEYTYPE_CARD_AUTHENTICATION						= 0x9e;

		public const byte PIV_REF_WITNESS					= 0x80;
		public const byte PIV_REF_CHALLENGE					= 0x81;
		public const byte PIV_REF_RESPONSE					= 0x82;
		public const byte PIV_REF_COMMITTED_CHALLENGE		= 0x83;
		public const byte PIV_REF_AUTHENTICATION_CODE		= 0x84;

		/// <summary>
		/// The first five bytes of AID equal RID_NIST, followed by six further bytes.
		/// </summary>
		public static byte[] AID = new byte[] { 0xA0, 0x00, 0x00, 0x03, 0x08, 0x00, 0x00, 0x10, 0x00, 0x01, 0x00 };
		/// <summary>
		/// Each RID array is five bytes long, the same length as the prefix that AID shares with
		/// RID_NIST.
		/// </summary>
		public static byte[] RID_NIST 					= new byte[] { 0xA0, 0x00, 0x00, 0x03, 0x08 };
		public static byte[] RID_DOD_CAC				= new byte[] { 0xA0, 0x00, 0x00, 0x00, 0x79 };
		public static byte[] RID_DOD_PIV				= new byte[] { 0xA0, 0x00, 0x00, 0x01, 0x16 };
		public static byte[] RID_TSA 					= new byte[] { 0xA0, 0x00, 0x00, 0x03, 0x67 };
	}
}
//  namespace
