// Stand-in: XNA's Guide message boxes (Microsoft.Xna.Framework.GamerServices): shown in PhoneStub.PhoneRecord, answered from its queue.
using System;
using System.Collections.Generic;
using System.Threading;
using PhoneStub;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum MessageBoxIcon { None, Error, Warning, Alert }

    public static class Guide
    {
        private class Shown : IAsyncResult
        {
            public int? Button;
            public object AsyncState { get; set; }
            public WaitHandle AsyncWaitHandle { get { return new ManualResetEvent(true); } }
            public bool CompletedSynchronously { get { return true; } }
            public bool IsCompleted { get { return true; } }
        }

        /// <summary>Shows the box and takes the next answer at once; an empty queue dismisses it (null).</summary>
        public static IAsyncResult BeginShowMessageBox(string title, string text, IEnumerable<string> buttons, int focusButton, MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            PhoneRecord.Add("message box", title + " | " + text + " | " + string.Join(", ", buttons) + " | " + icon);
            int answer = PhoneRecord.NextAnswer();
            var result = new Shown { Button = answer < 0 ? (int?)null : answer, AsyncState = state };
            if (callback != null) callback(result);
            return result;
        }

        public static int? EndShowMessageBox(IAsyncResult result)
        {
            return ((Shown)result).Button;
        }
    }
}
