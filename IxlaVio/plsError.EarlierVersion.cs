namespace IxlaVio
{
  /// <summary>
  /// One static last-error slot shared by all callers; each Set overwrites it.
  /// </summary>
  public sealed class plsError
  {
    public static void Clear()
    {
      Set(PLS_ERROR.SUCCESS, "");
    }

    public static void Set(PLS_ERROR errorCode, string description)
    {
      m_errorMessage = description;
      m_errorCode = errorCode;
      // Clear passes an empty description, so resetting is never logged.
      if (description != "")
      {
        plsDebug.WriteLine("ERROR: " + description);
      }
    } // end funct Set

    public static string GetMessage()
    {
      return m_errorMessage;
    }

    public static PLS_ERROR GetCode()
    {
      return m_errorCode;
    }

    static string m_errorMessage = "";
    static PLS_ERROR m_errorCode = PLS_ERROR.SUCCESS;

  } // end class plsError

} // end namespace IxlaVio
