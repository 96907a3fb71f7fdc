// Stand-in for WMI (System.Management), which Mono does not implement: started watchers hear the
// simulated cameras being plugged in (EventType = 2) and unplugged (EventType = 3).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public class WqlEventQuery
    {
        public WqlEventQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ManagementEventWatcher : IDisposable
    {
        static readonly List<ManagementEventWatcher> started = new List<ManagementEventWatcher>();

        public event EventArrivedEventHandler EventArrived;

        public WqlEventQuery Query { get; set; }

        public void Start()
        {
            lock (started)
                started.Add(this);
        }

        public void Stop()
        {
            lock (started)
                started.Remove(this);
        }

        public void Dispose()
        {
            Stop();
        }

        // Delivers a device change to each started watcher whose query asks for its event type.
        internal static void Raise(int eventType)
        {
            ManagementEventWatcher[] watchers;
            lock (started)
                watchers = started.ToArray();
            foreach (var w in watchers)
            {
                var m = Regex.Match(w.Query?.QueryString ?? "", @"EventType\s*=\s*(\d+)");
                if (m.Success && int.Parse(m.Groups[1].Value) == eventType)
                    w.EventArrived?.Invoke(w, new EventArrivedEventArgs());
            }
        }
    }
}
