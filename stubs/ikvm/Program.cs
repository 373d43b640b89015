// Stand-in for ikvm.exe (the IKVM Java virtual machine for .NET): runs this machine's java
// with the arguments it was given, the caller's backslash paths turned into this machine's,
// and ends with java's exit code.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        string arguments = string.Join(" ", args.Select(a => "\"" + a.Replace('\\', Path.DirectorySeparatorChar).Replace("\"", "\\\"") + "\""));
        ProcessStartInfo start = new ProcessStartInfo("java", arguments);
        start.UseShellExecute = false;
        using (Process java = Process.Start(start))
        {
            java.WaitForExit();
            return java.ExitCode;
        }
    }
}
