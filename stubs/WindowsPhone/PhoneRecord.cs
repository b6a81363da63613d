// Stand-in: the record of what the phone shows outside the app (toasts, tiles, launched tasks and
// URIs, message boxes, resets and reboots, the app's termination), which the host prints and tests
// read, and the queue that answers message boxes (button index; an empty queue answers -1, dismissed).
using System.Collections.Generic;

namespace PhoneStub
{
    public static class PhoneRecord
    {
        private static readonly object Gate = new object();

        /// <summary>One line per thing shown, "kind: details", in order.</summary>
        public static readonly List<string> Shown = new List<string>();

        /// <summary>Answers for the next message boxes: the index of the button pressed.</summary>
        public static readonly Queue<int> Answers = new Queue<int>();

        public static void Add(string kind, string details)
        {
            lock (Gate) Shown.Add(kind + ": " + details);
        }

        public static int NextAnswer()
        {
            lock (Gate) return Answers.Count > 0 ? Answers.Dequeue() : -1;
        }

        public static void Clear()
        {
            lock (Gate) { Shown.Clear(); Answers.Clear(); }
        }
    }
}
