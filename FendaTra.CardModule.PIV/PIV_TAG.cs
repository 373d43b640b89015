/*
 * Names the one-byte tags of PIV data objects so the container parsers can match a parsed tag by
 * name. The members fall into groups: printed information, CHUID, applet objects, security object
 * roots and emulator capability fields.
 */
namespace FendaTra.CardModule.PIV
{
    /// <summary>
    /// Byte-backed, so a tag byte read from a container casts straight to a member, as the
    /// printed-information parser does.
    /// </summary>
    public enum PIV_TAG : byte
    {
        // PIV specification PIV_DATA_OBJECTS
        NAME = 0x01,
        EMPLOYEE_AFFILIATION = 0x02,
        EMPLOYEE_AFFILIATION_LINE2 = 0x03,
        EXPIRATION_DATE = 0x04,
        AGENCY_CARD_SERIAL_NUMBER = 0x05,
        ISSUER_IDENTIFICATION = 0x06,
        ORGANIZATION_AFFILIATIOIN = 0x07,
        ORGANIZATION_AFFILIATIOIN_LINE2 = 0x08,

        // CHUID
        FASCN = 0x30,
        CONTAINER_ID = 0x5c,
        ORG_ID = 0x32,
        DUNS = 0x33,
        GUID = 0x34,
        EXP_DATE = 0x35,
        UUID = 0x36,
        AUTH_KEY_MAP = 0x3D,
        ISSUER_ASYM_SIG = 0x3E,

        // applet specific
        PIV_AID = 0x4F,
        CONTAINER_DATA = 0x53,

        CERTIFICATE = 0x70,
        CERTIFICATE_INFO = 0x71,
        MSCUID = 0x72,
        AUTHENTICATION_TEMPLATE = 0x7C,

        SECURITY_OBJECT_BUFFER = 0xB4,
        // from PIV_DO_ROOT_VALUES: SP800-73-4: 5.2.4
        MAPPING_DG2CONTAINERID = 0xBA,
        SECURITY_OBJECT = 0xBB,

        /// <summary>
        /// All four names share 0xBC, so a switch can hold only one of them as a case, and ToString
        /// on that value may return any of them.
        /// </summary>
        BIOMETRIC_DATA = 0xBC,
        FINGERPRINT = 0xBC,
        IMAGE_VISUAL = 0xBC,
        IMAGE_IRIS = 0xBC,

        KEY_WITH_ONCARD_CERT = 0xC1,
        KEY_WITH_OFFCARD_CERT = 0xC2,

        // emulator specific
        BUFFER_LENGTH = 0xEE,

        CARD_IDENTIFIER = 0xF0,
        CAPABILITY_CONTAINER_VERSION_NUMBER = 0xF1,
        CAPABILITY_GRAMMAR_VERSION_NUMBER = 0xF2,
        /// <summary>
        /// These three names share 0xF3, with the same switch and ToString limits.
        /// </summary>
        URL = 0xF3,
        APPLICATIONS_CARD_URL = 0xF3,
        OFFCARD_CERT_URL = 0xF3,
        PKCS_15 = 0xF4,
        REGISTERED_DATA_MODEL_NUMBER = 0xF5,
        ACCESS_CONTROL_RULE_TABLE = 0xF6,
        CARD_APDUS = 0xF7,
        REDIRECTION_TAG = 0xFA,
        CAPABILITY_TUPLES = 0xFB,
        STATUS_TUPLES = 0xFC,
        NEXT_CCC = 0xFD,
        // SP 800-73-4: A.010
        EXTENDED_APPLICATION_CARD_URL = 0xE3,
        /// <summary>
        /// The container parsers match this tag and take nothing from its contents.
        /// </summary>
        ERROR_DETECTION_CODE = 0xFE,
    }
}
