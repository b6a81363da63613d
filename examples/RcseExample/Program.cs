// Example: a messaging client's use of the RCS-e engine wrapper. "emulation" sets testMode (no native
// engine); otherwise the engine's stand-in takes the tiles and the toast, and delivers the engine's messages
// (two waiting, two live, the shutdown), which come through SessionAPI. Prints what the phone recorded.
using System;
using PhoneStub;
using RcseObaEnginePRT;
using RcseObaEngineWrapper;

class Program
{
    static void Main(string[] args)
    {
        RcseEngine.testMode = args.Length > 0 && args[0] == "emulation";
        using (RcseEngine engine = new RcseEngine())
        {
            Console.WriteLine("RCS-e enabled: " + RcseEngine.IsRCSeEnabled() + ", legacy client: " + RcseEngine.IsLegacyClient()
                + ", stripped navigation URIs: " + RcseEngine.IsStrippedNavigationUriFormat());
            engine.UpdateTile(2, "Ann", "Lunch at 12 & then the meeting?", false);
            engine.UpdateSubTile("+3581234567", "Ann", "Lunch at 12 & then the meeting?", 2);
            engine.ShowToast("Ann", "Lunch at 12 & then the meeting?", "/MainPage.xaml?RcseIncomingChat=+3581234567");
            engine.SessionAPI.ItcReceived += (sender, e) => Console.WriteLine("message: " + e.commandName + " \"" + e.data + "\"" + (e.silent ? " (silent)" : ""));
            CRcseObaServices.SendItc("IncomingChat", "+3581234567: Are you coming?");
            CRcseObaServices.SendItc("IncomingChat", "");
            engine.StartListening();
            CRcseObaServices.SendItc("IncomingChat", "+3581234567: Lunch at 12?");
            CRcseObaServices.SendItc("DeliveryReport", "+3581234567: delivered");
            CRcseObaServices.SendItc(RcseIpcData.KRcseObaShutdownCommandName, "");
        }
        foreach (string line in PhoneRecord.Shown)
        {
            Console.WriteLine(line);
        }
    }
}
