/*
 * Each handler creates its own native CRcseObaServices object when it is constructed, and every
 * instance call passes straight to that object. The static IsRCSeEnabled asks CRcseEnginePRT
 * directly, so it needs no handler and no services object.
 */
using System;
using RcseObaEngineWrapper.Utils;
using RcseObaEnginePRT;

namespace RcseObaEngineWrapper
{
    // The native engine's services (CRcseObaServices): every call is forwarded to the engine.
    internal class RcseEngineIpcHandler : IRcseServicesInterface
    {
        private CRcseObaServices nativeServices = new CRcseObaServices();

        public static Boolean IsRCSeEnabled()
        {
            return CRcseEnginePRT.IsRCSeEnabled();
        }

        public void SetObserver(IRcseEngineNativeObserver observer)
        {
            nativeServices.SetObserver(observer);
        }

        public void SetApplicationModeObserver(Object observer)
        {
            nativeServices.SetApplicationModeObserver(observer);
        }

        public void Close()
        {
            // The empty Log prints only the caller's name, "RcseEngineIpcHandler.Close", before
            // the native services close.
            RcseDebugger.Log();
            nativeServices.Close();
        }

        public void StartListening()
        {
            nativeServices.StartListening();
        }

        public void ShowToast(String guid, String navigationUri, String title, String content)
        {
            nativeServices.ShowToast(guid, navigationUri, title, content);
        }

        public void UpdateTile(String guid, String tileXml)
        {
            nativeServices.UpdateTile(guid, tileXml);
        }
    }
}
