namespace IxlaVio
{
  using System.Diagnostics;
  using System.IO;
  using System.Runtime.CompilerServices;

  /// <summary>
  /// Two paths. WriteLine(string) depends on SetTrace and indents. The leveled methods depend on
  /// NorteVel.TRACING and MinLevel.
  /// </summary>
  public sealed class plsDebug
  {
    public static void SetTrace(bool onOff)
    {
      trace = onOff;
    }

    public static void WriteLine(string msg)
    {
      // A null message throws on Contains while trace is on.
      if (trace && msg != "")
      {
        string strIndent = "";
        // The match is a case-sensitive substring, so any text with "START" or "END" counts. For
        // example, "X START" at depth 0 is printed with one indent and leaves depth 1. "X END" is
        // also printed with one indent, then depth drops to 0, never below.
        if (msg.Contains("START"))
        {
          indentCount++;
        }
        for (int j = 0; j < indentCount; j++)
        {
          strIndent += INDENT;
        }
        if (msg.Contains("END"))
        {
          if (indentCount > 0)
          {
            indentCount--;
          }
        }
        msg = strIndent + msg;
        System.Diagnostics.Trace.WriteLine(msg);
      }
    }

    /// <summary>Messages below this PL_LOG_LEVEL are not written.</summary>
    public static int MinLevel = (int)PL_LOG_LEVEL.Info;

    /// <summary>
    /// While NorteVel.TRACING is on, a message at or above MinLevel goes to the log writer
    /// callback and to System.Diagnostics.Trace.
    /// </summary>
    public static void WriteLine(string msg, PL_LOG_LEVEL level, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
    {
      // The category is the level's name in lower case.
      Write(level.ToString().ToLowerInvariant(), level, msg, memberName, sourceFilePath, sourceLineNumber);
    }

    // Levels as plsTrace's comments give them: Trace and Debug write at debug level.
    public static void Trace(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
    {
      Write("trace", PL_LOG_LEVEL.Debug, msg, memberName, sourceFilePath, sourceLineNumber);
    }

    public static void Debug(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
    {
      WriteLine(msg, PL_LOG_LEVEL.Debug, memberName, sourceFilePath, sourceLineNumber);
    }

    public static void Info(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
    {
      WriteLine(msg, PL_LOG_LEVEL.Info, memberName, sourceFilePath, sourceLineNumber);
    }

    public static void Warning(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
    {
      WriteLine(msg, PL_LOG_LEVEL.Warning, memberName, sourceFilePath, sourceLineNumber);
    }

    public static void Error(string msg, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
    {
      WriteLine(msg, PL_LOG_LEVEL.Error, memberName, sourceFilePath, sourceLineNumber);
    }

    private static void Write(string category, PL_LOG_LEVEL level, string msg, string memberName, string sourceFilePath, int sourceLineNumber)
    {
      if (!NorteVel.TRACING || (int)level < MinLevel)
        return;
      string text = string.Format("[{0}] {1} ({2}:{3}): {4}", category, memberName,
        Path.GetFileName(sourceFilePath), sourceLineNumber, msg);
      NorteVel.InvokeLogWriterCallback((int)level, text);
      System.Diagnostics.Trace.WriteLine(text);
    }

    private static bool trace = false;
    private static string INDENT="  ";
    private static int indentCount=0;

  } // class plsDebug
} // namespace IxlaVio
