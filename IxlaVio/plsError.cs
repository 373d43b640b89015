/*
 * Holds one process-wide last error as a static code and message; Set overwrites both and logs
 * non-empty descriptions at debug level, while Clear resets to SUCCESS with an empty message.
 */
using System;

namespace IxlaVio
{
    public sealed class plsError
    {
        private static string m_errorMessage = "";
        private static PLS_ERROR m_errorCode = PLS_ERROR.SUCCESS;

        public static void Clear()
        { Set(PLS_ERROR.SUCCESS, ""); }

        public static void Set(PLS_ERROR errorCode, String description)
        {
            // Update the error string
            m_errorMessage = description;

            // Update the error code
            m_errorCode = errorCode;

            // Log the the debug logger if present
            if (description != "")
            {
                plsDebug.WriteLine("ERROR: " + description, PL_LOG_LEVEL.Debug);
            }
        }

        public static String GetMessage()
        {
            return (m_errorMessage);
        }

        public static PLS_ERROR GetCode()
        {
            return (m_errorCode);
        }
    }
}
