using System;
using System.IO;
using System.Linq;
using System.Threading;
using Subsembly.SmartCard;

namespace Security.Tests
{
    /// <summary>
    /// One SMARTCARD_READERS folder for the test run; each test puts a copy of the sample card
    /// into a reader of its own.
    /// </summary>
    static class Readers
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));

        static Readers()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("SMARTCARD_READERS", Root);
        }

        /// <summary>Copies the sample card into a new reader folder; returns the card folder.</summary>
        public static string AddReaderWithCard(string reader)
        {
            string card = Path.Combine(Root, reader, "card");
            CopyFolder(TestData.SampleCard, card + ".tmp");
            Directory.Move(card + ".tmp", card);
            return card;
        }

        public static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string dir in Directory.GetDirectories(from))
                CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        }

        /// <summary>Waits until the terminal manager sees the reader's card.</summary>
        public static CardTerminalSlot WaitForCard(string reader)
        {
            lock (typeof(Readers))
                if (!CardTerminalManager.Singleton.StartedUp)
                    CardTerminalManager.Singleton.Startup(true);
            return Until(() => CardTerminalManager.Singleton.GetSlots().FirstOrDefault(
                s => s.CardTerminalName == reader && s.State == CardTerminalSlotState.Present));
        }

        public static CardHandle InsertCard(string reader)
        {
            AddReaderWithCard(reader);
            CardActivationResult result;
            return WaitForCard(reader).AcquireCard(CardTypes.Processor, out result);
        }

        public static T Until<T>(Func<T> f, int seconds = 20) where T : class
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            T value;
            while ((value = f()) == null && DateTime.Now < end)
                Thread.Sleep(100);
            if (value == null)
                throw new TimeoutException("condition not met");
            return value;
        }
    }
}
