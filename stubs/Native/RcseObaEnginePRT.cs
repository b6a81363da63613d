// Stand-in: the RCS-e engine service (native RcseObaEnginePRT): its facts and the app's start counter in the phone state, and the services object that records toasts and tile payloads and delivers engine messages.
using System.Collections.Generic;
using PhoneStub;

namespace RcseObaEnginePRT
{
    /// <summary>What the engine calls with its messages (ITC): live ones, and ones kept while no app listened.</summary>
    public interface IRcseEngineNativeObserver
    {
        void ReceivedItc(string commandName, string receivedData);
        void PendingItc(string commandName, string pendingData);
    }

    /// <summary>The engine's facts, kept in [Software\PhoneStub\CRcseEnginePRT] of the phone state.</summary>
    public static class CRcseEnginePRT
    {
        private const string Key = @"Software\PhoneStub\CRcseEnginePRT";

        public static bool IsRCSeEnabled()
        {
            return PhoneState.GetDword(Key, "RCSeEnabled") > 0;
        }

        public static bool RemoveRCSeEnabledKey()
        {
            return PhoneState.Delete(Key, "RCSeEnabled");
        }

        public static bool IsJoynBrandingOn()
        {
            return PhoneState.GetDword(Key, "IsJoynBrandingOn") > 0;
        }

        /// <summary>The installed client's major version; -1 where the query fails (no value).</summary>
        public static int QueryClientMajorVersion()
        {
            return PhoneState.GetDword(Key, "ClientMajorVersion") ?? -1;
        }

        public static int QueryClientMinorVersion()
        {
            return PhoneState.GetDword(Key, "ClientMinorVersion") ?? -1;
        }

        /// <summary>1 where the flag is set, 0 where it is not, -1 where the query fails (no value).</summary>
        public static int StrippedNavigationUriFormat()
        {
            return PhoneState.GetDword(Key, "StrippedNavigationUriFormat") ?? -1;
        }

        public static bool HasApplicationBeenStarted()
        {
            return PhoneState.GetDword(Key, "HasApplicationBeenStarted") > 0;
        }

        public static int GetObaStartTimes()
        {
            return PhoneState.GetDword(Key, "ObaStartTimes") ?? 0;
        }

        public static void IncrementObaStartTimes()
        {
            PhoneState.Set(Key, "ObaStartTimes", GetObaStartTimes() + 1);
        }
    }

    /// <summary>The engine's services for the app: toasts and tile payloads go to the phone's record;
    /// engine messages go to the observer while the app listens, else wait and come as pending.</summary>
    public class CRcseObaServices
    {
        private static readonly List<string[]> Waiting = new List<string[]>();
        private static CRcseObaServices listening;
        private IRcseEngineNativeObserver observer;
        private object applicationModeObserver;

        public void SetObserver(IRcseEngineNativeObserver observer)
        {
            this.observer = observer;
        }

        public void SetApplicationModeObserver(object observer)
        {
            applicationModeObserver = observer;
        }

        public void StartListening()
        {
            lock (Waiting) listening = this;
            Flush();
        }

        public void Close()
        {
            lock (Waiting) if (listening == this) listening = null;
        }

        /// <summary>The engine sends a message to the app (done by a test or an example).</summary>
        public static void SendItc(string commandName, string data)
        {
            CRcseObaServices to;
            lock (Waiting) to = listening;
            if (to != null && to.observer != null) to.observer.ReceivedItc(commandName, data);
            else
            {
                lock (Waiting) Waiting.Add(new[] { commandName, data });
            }
        }

        private void Flush()
        {
            List<string[]> pending;
            lock (Waiting)
            {
                if (observer == null) return;
                pending = new List<string[]>(Waiting);
                Waiting.Clear();
            }
            foreach (var message in pending) observer.PendingItc(message[0], message[1]);
        }

        public void ShowToast(string appGuid, string navigationUri, string title, string content)
        {
            PhoneRecord.Add("toast", title + " | " + content + " | " + navigationUri + " (app " + appGuid + ")");
        }

        public void UpdateTile(string appGuid, string tileXml)
        {
            PhoneRecord.Add("tile", "app " + appGuid + "\n" + tileXml.TrimEnd());
        }
    }
}
