// Example for the CAC and PIV card modules: reads a card in a reader.
//   cac READER        prints the person and personnel instances
//   piv READER [PIN]  prints the CHUID, CCC, printed information and both certificates,
//                     and verifies the PIN when one is given
using System;
using System.Linq;
using System.Threading;
using FendaTra.CardModule.CAC;
using FendaTra.CardModule.PIV;
using Subsembly.SmartCard;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2 || (args[0] != "cac" && args[0] != "piv"))
        {
            Console.WriteLine("usage: CardModules.exe cac READER | piv READER [PIN]");
            return 1;
        }
        CardTerminalManager.Singleton.Startup(true);
        CardTerminalSlot slot = CardTerminalManager.Singleton.GetSlots().FirstOrDefault(s => s.CardTerminalName == args[1]);
        CardActivationResult result = CardActivationResult.UnPowered;
        CardHandle card = slot == null ? null : slot.AcquireCard(CardTypes.Processor, out result);
        if (card == null)
        {
            Console.WriteLine("No card in reader '" + args[1] + "' (" + result + ")");
            return 1;
        }

        if (args[0] == "cac")
        {
            CacCardEdge cac = new CacCardEdge(card);
            Console.WriteLine(new CacCardPersonInstance(cac.GetData(CAC_OBJECTID.PERSON_INSTANCE)));
            Console.WriteLine(new CacCardPersonnelInstance(cac.GetData(CAC_OBJECTID.PERSONNEL_INSTANCE)));
            return 0;
        }

        PivCardEdge piv = new PivCardEdge(card);
        piv.SelectCardApplication();
        Console.WriteLine(new PivCardChuid(piv.GetData(PIV_OBJECTID.CHUID)));
        Console.WriteLine(new PivCardCapabilites(piv.GetData(PIV_OBJECTID.CARD_CAPABIILITY_CONTAINER)));
        Console.WriteLine(new PivCardPrintedInformation(piv.GetData(PIV_OBJECTID.PRINTED_INFORMATION)));
        Console.WriteLine(new PivCardCertificate(piv.GetData(PIV_OBJECTID.X509_PIV_AUTHENTICATION)));
        Console.WriteLine(new PivCardCertificate(piv.GetData(PIV_OBJECTID.X509_DIGITAL_SIGNATURE)));
        if (args.Length > 2)
        {
            int triesLeft = -1;
            bool verified = piv.VerifyPin(args[2], ref triesLeft);
            Console.WriteLine(verified ? "PIN verified" : "PIN not verified: " + piv.LastError);
            return verified ? 0 : 2;
        }
        return 0;
    }
}
