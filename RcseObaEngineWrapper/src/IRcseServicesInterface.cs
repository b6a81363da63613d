using System;
using RcseObaEnginePRT;

namespace RcseObaEngineWrapper
{
    // The RCS-e services the engine wrapper calls: the native engine's (RcseEngineIpcHandler) or,
    // where there is no engine, their emulation (RcsEngineEmulation).
    internal interface IRcseServicesInterface
    {
        void SetObserver(IRcseEngineNativeObserver observer);

        // The observer's type is not in this source; the wrapper only ever detaches it (null).
        void SetApplicationModeObserver(Object observer);

        void Close();

        void StartListening();

        void ShowToast(String guid, String navigationUri, String title, String content);

        void UpdateTile(String guid, String tileXml);
    }
}
