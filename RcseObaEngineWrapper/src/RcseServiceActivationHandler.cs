using System;
using RcseObaEngineWrapper.Utils;

namespace RcseObaEngineWrapper
{
    // Activates the RCS-e services for the engine: once started, the engine's messages reach the
    // engine's ItcObserver.
    internal class RcseServiceActivationHandler : IDisposable
    {
        // The RCS-e hub's app GUID, which tiles and toasts target when the client sets no
        // ClientAppGuid. The published hub's GUID is not in this source; this is this build's own.
        public static readonly String RcseHubOfficialGuid = "{a7d7de93-4b24-48e5-8bb0-125ef6c6986a}";

        private IRcseServicesInterface services;
        private ItcObserver observer;

        public RcseServiceActivationHandler(IRcseServicesInterface services, ItcObserver observer)
        {
            this.services = services;
            this.observer = observer;
        }

        public void StartServiceActivationHandler()
        {
            RcseDebugger.Log();
            services.SetObserver(observer);
        }

        public void Dispose()
        {
            services = null;
            observer = null;
        }
    }
}
