namespace IxlaVio
{
  using System.Diagnostics;

  public sealed class plsDebug
  {
    public static void SetTrace(bool onOff)
    {
      trace = onOff;
    }

    public static void WriteLine(string msg)
    {
      if (trace && msg != "")
      {
        string strIndent = "";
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
        Trace.WriteLine(msg);
      }
    }

    private static bool trace = false;
    private static string INDENT="  ";
    private static int indentCount=0;

  } // class plsDebug
} // namespace IxlaVio
