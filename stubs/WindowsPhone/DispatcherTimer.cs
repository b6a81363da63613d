// Stand-in: the UI thread's timer. No time passes here: TickStarted() (the host or a test) makes each started timer tick once.
using System;
using System.Collections.Generic;
using System.Linq;

namespace System.Windows.Threading
{
    public class DispatcherTimer
    {
        private static readonly List<DispatcherTimer> started = new List<DispatcherTimer>();

        public TimeSpan Interval { get; set; }

        public bool IsEnabled
        {
            get { lock (started) return started.Contains(this); }
        }

        public event EventHandler Tick;

        public void Start()
        {
            lock (started) if (!started.Contains(this)) started.Add(this);
        }

        public void Stop()
        {
            lock (started) started.Remove(this);
        }

        /// <summary>One interval passes for every started timer: each raises Tick once, in start order.</summary>
        public static void TickStarted()
        {
            DispatcherTimer[] timers;
            lock (started) timers = started.ToArray();
            foreach (var timer in timers)
                if (timer.IsEnabled && timer.Tick != null) timer.Tick(timer, EventArgs.Empty);
        }
    }
}
