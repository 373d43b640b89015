namespace FendaTra.CardModule.CAC
{
    /// <summary>
    /// Error codes carried by CacCardException.
    /// </summary>
    public enum CacCardErrorCode
    {
        InternalError = 1,
        UnknownError = 3,
        NotImplemented = 4
    }
}
