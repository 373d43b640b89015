/*
 * Result codes for PIV card operations, where zero means success.
 */
using Subsembly.SmartCard;

namespace FendaTra.CardModule.PIV
{
    public enum PivCardErrorCode
    {
        // Common PIV card errors
        OK = 0,
        InternalError = 1,
        UnknownCard = 2,
        UnknownError = 3,
        NotImplemented = 4
    }
   
}
