using System;
using RcseObaEngineWrapper.Utils;

namespace RcseObaEngineWrapper
{
    // The engine's session API: the engine's messages arrive here from its ItcObserver and are passed on
    // to the library's caller through ItcReceived.
    public class RcseServicesAPI
    {
        private RcseEngine engine;

        public RcseServicesAPI(RcseEngine engine)
        {
            this.engine = engine;
        }

        public event ItcObserver.ItcEventHandler ItcReceived;

        public void RcsItcReceived(object sender, ItcObserver.ItcObserverArgs e)
        {
            RcseDebugger.Log("command: " + e.commandName + " data: " + e.data + " silent: " + e.silent);
            if (ItcReceived != null)
            {
                ItcReceived(sender, e);
            }
        }
    }
}
