using System;
using RcseObaEngineWrapper.Utils;

namespace RcseObaEngineWrapper
{
    // The engine's session API: the engine's messages arrive here from its ItcObserver.
    public class RcseServicesAPI
    {
        private RcseEngine engine;

        public RcseServicesAPI(RcseEngine engine)
        {
            this.engine = engine;
        }

        public void RcsItcReceived(object sender, ItcObserver.ItcObserverArgs e)
        {
            RcseDebugger.Log("command: " + e.commandName + " data: " + e.data + " silent: " + e.silent);
        }
    }
}
