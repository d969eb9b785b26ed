/*
 * Calls onTimedout every interval on a timer. After Failed the next call comes sooner, after a
 * wait that starts at one second and doubles with each further failure up to backoffMaximum
 * seconds; Succeeded returns to the interval. PollNow calls at once on a worker thread. No call
 * starts after Dispose.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECPolling : IDisposable
    {
        public Action onTimedout;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>
        /// The longest wait after failures, in seconds.
        /// </summary>
        public int backoffMaximum = 60;

        private readonly object dLock = new object();
        private readonly Timer dTimer;
        private int dSeconds;
        private int dFailures;
        private volatile bool dIsDisposed;

        public SOLNOTECPolling()
        {
            dTimer = new Timer(s => poll(), null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Calls onTimedout every seconds; none when seconds is 0 or less.
        /// </summary>
        public void Start(int seconds)
        {
            lock (dLock)
            {
                dSeconds = seconds;
                dFailures = 0;
                schedule(seconds);
            }
        }

        public void Failed()
        {
            lock (dLock)
            {
                dFailures++;
                int kWait = (int)Math.Min(Math.Pow(2, Math.Min(dFailures - 1, 30)), Math.Max(1, backoffMaximum));
                onConsole?.Invoke($"{nameof(SOLNOTECPolling)}: failure {dFailures}, next poll in {kWait} s");
                schedule(kWait);
            }
        }

        public void Succeeded()
        {
            lock (dLock)
            {
                if (dFailures == 0)
                    return;
                dFailures = 0;
                schedule(dSeconds);
            }
        }

        public void PollNow()
        {
            ThreadPool.QueueUserWorkItem(s => poll());
        }

        public void Dispose()
        {
            lock (dLock)
            {
                dIsDisposed = true;
                dTimer.Dispose();
            }
        }

        /// <summary>
        /// The next call comes after dueSeconds, and then every interval.
        /// </summary>
        private void schedule(int dueSeconds)
        {
            if (dIsDisposed)
                return;
            long kPeriod = dSeconds > 0 ? dSeconds * 1000L : Timeout.Infinite;
            dTimer.Change(dueSeconds > 0 ? dueSeconds * 1000L : Timeout.Infinite, kPeriod);
        }

        private void poll()
        {
            if (dIsDisposed)
                return;
            try
            {
                onTimedout?.Invoke();
            }
            catch (Exception ex)
            {
                onException?.Invoke(nameof(onTimedout), ex);
            }
        }
    }
}
