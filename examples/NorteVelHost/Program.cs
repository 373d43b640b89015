// Example host of the IxlaVio runtime: does the host print application's part.
//   [options] readers                              the readers with their PIV card details (JSON)
//   [options] sign READER PIN INPUT OUTPUT         signs INPUT into the signature file OUTPUT
//   [options] verify SIGNATURE CONTENT             checks the signature file against CONTENT
// options: -ignore-cert (SetIgnoreCertificateFailures(true)), -log LEVEL (print log messages
// from LEVEL on, 0 = trace to 4 = error, to standard error)
using System;
using System.Collections.Generic;
using System.Threading;
using IxlaVio;

static class Program
{
    static int s_changes;
    static readonly CardStatusChangedCallback s_statusChanged = () => Interlocked.Increment(ref s_changes);
    static readonly PLLogWriterCallback s_log = (level, message) => Console.Error.WriteLine("log " + level + ": " + message);

    static int Main(string[] arguments)
    {
        List<string> args = new List<string>(arguments);
        if (args.Remove("-ignore-cert"))
            NorteVel.SetIgnoreCertificateFailures(true);
        int logIndex = args.IndexOf("-log");
        if (logIndex >= 0 && logIndex + 1 < args.Count)
        {
            NorteVel.RegisterLogWriterCallback(s_log, int.Parse(args[logIndex + 1]));
            args.RemoveRange(logIndex, 2);
        }

        int exitCode;
        if (args.Count == 1 && args[0] == "readers")
        {
            StartAndWaitForCards();
            Console.WriteLine(NorteVel.FindReadersWithPiv());
            exitCode = 0;
        }
        else if (args.Count == 5 && args[0] == "sign")
        {
            StartAndWaitForCards();
            string guid = NorteVel.SignWithCard(args[1], args[2], args[3], args[4], false);
            Console.WriteLine(guid.Length > 0 ? guid : NorteVel.getLastError());
            exitCode = guid.Length > 0 ? 0 : 1;
        }
        else if (args.Count == 3 && args[0] == "verify")
        {
            exitCode = NorteVel.VerifySignature(args[1], args[2]);
            Console.WriteLine(exitCode + " " + NorteVel.getLastError());
        }
        else
        {
            Console.WriteLine("usage: NorteVelHost.exe [-ignore-cert] [-log LEVEL] readers | sign READER PIN INPUT OUTPUT | verify SIGNATURE CONTENT");
            exitCode = 2;
        }
        Environment.Exit(exitCode);
        return exitCode;
    }

    /// <summary>Starts the runtime and waits until the card-status callback has been quiet for a while.</summary>
    static void StartAndWaitForCards()
    {
        NorteVel.RegisterCardStatusChangedCallback(s_statusChanged);
        NorteVel.InitializeSCard();
        DateTime end = DateTime.Now.AddSeconds(30);
        int seen = -1;
        for (int quiet = 0; quiet < 3 && DateTime.Now < end; )
        {
            Thread.Sleep(500);
            int changes = s_changes;
            quiet = changes == seen || changes == 0 && DateTime.Now > end.AddSeconds(-27) ? quiet + 1 : 0;
            seen = changes;
        }
    }
}
