/*
 * Integer constants naming the PIV card data models, from UNKNOWN at zero up to PIV_END_POINT at
 * six.
 */
namespace FendaTra.CardModule.PIV
{
    /// <summary>
    /// As plain int constants, these compare with int values without any cast.
    /// </summary>
    public static class PIV_DATA_MODEL
    {
        public const int UNKNOWN                   = 0;
        
        public const int CAC_V1                    = 1;
        public const int CAC_V2                    = 2;

        public const int CONTACTLESS_PILOT         = 3;
        public const int CAC_WITH_TRANSITIONAL_PIV = 4;

        public const int TRANSITIONAL_PIV_COMPLIANT = 5;
        public const int PIV_END_POINT              = 6;



    }
}
