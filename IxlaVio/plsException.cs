using System;

namespace IxlaVio
{
    /// <summary>
    /// A runtime failure with its PLS_ERROR code; the message is shown to the client as is.
    /// </summary>
    public class plsException : Exception
    {
        public plsException(PLS_ERROR errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public PLS_ERROR ErrorCode { get; private set; }
    }
}
