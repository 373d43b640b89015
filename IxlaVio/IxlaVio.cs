using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

using Newtonsoft.Json;

using IxlaVio.Logic;
using IxlaVio.Model;


namespace IxlaVio
{
#pragma warning disable CA1707 // Identifiers should not contain underscores

    /// <summary>
    /// Enumeration with IxveRex API result codes.
    /// </summary>
    public enum PLS_ERROR
    {
        /// <summary>Success</summary>
        SUCCESS = 0,
        /// <summary>No error (the same value as SUCCESS)</summary>
        NO_ERROR = SUCCESS,
        /// <summary>General error occurred</summary>
        GENERAL_ERROR = 1000,
        /// <summary>Error in smartcard API occurred</summary>
        NO_SMARTCARD_API = 1001,
        /// <summary>No connection to Smartcard</summary>
        NO_CONNECTION = 1002,
        /// <summary>No smartcard reader found</summary>
        NO_READER = 1003,
        /// <summary>No smartcard found</summary>
        NO_CARD = 1004,
        /// <summary>A not specified warning occurred</summary>
        WARNING = 1005,
        /// <summary>Wrong smartcard (No PIV card)</summary>
        WRONG_CARD = 1006,
        /// <summary>The required PIV data could not be found on the smartcard</summary>
        WRONG_CARD_DATA = 1007,
        /// <summary>A wrong parameter was passed</summary>
        WRONG_PARAMETER = 1008,
        /// <summary>Wrong PIN code of smartcard</summary>
        WRONG_PIN = 1009,
        /// <summary>Wrong smartcard reader (Composite Device instead CCID)</summary>
        WRONG_READER = 1010,
        /// <summary>Could not read/write a required file</summary>
        FILE_ACCESS = 1011,
        /// <summary>Error in signature generation happened</summary>
        SIGNATURE_GENERATION = 1012,
        /// <summary>Error happened in verifying signature</summary>
        SIGNATURE_VERIFICATION = 1013,
        /// <summary>Failed to verify certificate</summary>
        CERT_VERIFICATION_FAILED = 1014,
        /// <summary>Cannot find a valid user in AD for this certificate</summary>
        NO_AD_USER = 1015,
        /// <summary>CARD IS LOCKED</summary>
        CARD_LOCKED = 1016
    }

    /// <summary>
    /// Native code calls this with StdCall. The delegate must stay referenced for as long as native
    /// code holds the pointer, or the garbage collector may reclaim it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void CardStatusChangedCallback();

    /// <summary>
    /// Severity rises with the number. PLLogWriterCallback receives these values as a plain int.
    /// </summary>
    public enum PL_LOG_LEVEL
    {
        Trace = 0,
        Debug = 1,
        Info = 2,
        Warning = 3,
        Error = 4
    }

#pragma warning restore CA1707 // Identifiers should not contain underscores

    /// <summary>
    /// The level argument carries a PL_LOG_LEVEL value as an int. The message is marshalled as a
    /// wide (UTF-16) string.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void PLLogWriterCallback(
        int level, 
        [MarshalAs(UnmanagedType.LPWStr)] string message);
}
