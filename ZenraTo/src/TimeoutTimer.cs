using System;
using System.Threading;

namespace ZenraTo
{
    /// <summary>
    /// Utilizes a <c>Timer</c> mechanism to call a given <c>TimerCallback</c> after
    /// a specified number of milliseconds has elapsed.
    /// </summary>
    public class TimeoutTimer : IDisposable
    {
        /// <summary>
        /// Gets whether the timer is currently running (is not null).
        /// </summary>
        public bool IsActive
        {
            get;
            private set;
        }
        /// <summary>
        /// Gets the timeout interval in milliseconds.
        /// </summary>
        public int TimeoutValue
        {
            get;
            private set;
        }

        Timer m_timer;
        bool m_disposed = false;


        /// <summary>
        /// Instantiate a new <c>TimeoutTimer</c> using the specified TimerCallback.
        /// </summary>
        /// <param name="callback">Routine to call upon expiration of the timeout (on another thread).</param>
        public TimeoutTimer(TimerCallback callback)
        {
            // The timer is created stopped; nothing fires until Start is called.
            m_timer = new Timer(callback, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Starts the timeout timer with a specified number of milliseconds.
        /// </summary>
        /// <param name="msTimeout">Number of milliseconds until expiration.</param>
        public void Start(int msTimeout)
        {
            if (m_disposed)
                throw new ObjectDisposedException("TimeoutTimer");

            // IsActive is never cleared when the callback fires, so after expiry it stays true
            // until Stop is called.
            this.IsActive = true;
            this.TimeoutValue = msTimeout;
            // A period of Infinite makes the timer one-shot; calling Start again restarts the
            // countdown from the new value.
            m_timer.Change(msTimeout, Timeout.Infinite);
        }
        /// <summary>
        /// Stops the timeout timer by reseting it.
        /// </summary>
        public void Stop()
        {
            if (m_disposed)
                throw new ObjectDisposedException("TimeoutTimer");

            // Stopping does not wait for a callback already running on another thread, so the
            // callback may still run just after Stop returns.
            m_timer.Change(Timeout.Infinite, Timeout.Infinite);
            this.IsActive = false;
        }

        /// <summary>
        /// Release any resources used by the current instance immediately.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Dispose of managed and/or unmanaged objects (if not previously first disposed).
        /// </summary>
        /// <param name="disposing">Whether or not to dispose of managed objects (not finalizing).</param>
        private void Dispose(bool disposing)
        {
            // A guard flag makes Dispose safe to call more than once; later Start or Stop calls
            // throw ObjectDisposedException.
            if (!m_disposed)
            {
                if (disposing)
                {
                    m_timer.Dispose();
                }
                m_disposed = true;
            }
        }
    }
}
