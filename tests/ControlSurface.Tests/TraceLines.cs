using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Zalbevan.Tests {
    /// <summary>
    /// Collects each line written through System.Diagnostics.Trace as "<level>: <message>"
    /// </summary>
    public class TraceLines : TraceListener {
        private readonly List<String> m_Lines = new List<String>();

        public override void TraceEvent(TraceEventCache eventCache, String source, TraceEventType eventType, Int32 id, String message) {
            lock (m_Lines) {
                m_Lines.Add($"{eventType}: {message}");
                Monitor.PulseAll(m_Lines);
            }
        }

        public override void Write(String message) { }

        public override void WriteLine(String message) { }

        /// <summary>
        /// Waits until a line that starts with the given text has been written
        /// </summary>
        public Boolean WaitFor(String start, Int32 millisecondsTimeout = 5000) {
            var until = DateTime.UtcNow.AddMilliseconds(millisecondsTimeout);
            lock (m_Lines) {
                while (!m_Lines.Exists(line => line.StartsWith(start))) {
                    var left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        return false;
                    Monitor.Wait(m_Lines, left);
                }
                return true;
            }
        }
    }
}
