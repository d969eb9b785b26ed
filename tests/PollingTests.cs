/*
 * Checks the timing rules of SOLNOTECPolling. Start(seconds) sets up repeated calls to onTimedout,
 * and PollNow asks for one call at once. Failed and Succeeded change the wait before the next
 * call, exceptions from the call go to onException, and Dispose ends the calls. Timings are
 * checked as ranges, because timer callbacks run late on a busy thread pool.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class PollingTests
    {
        [Fact]
        public void CallsEveryIntervalAndAtOnceOnPollNowUntilDisposed()
        {
            int calls = 0, idle = 0;
            using var off = new SOLNOTECPolling { onTimedout = () => Interlocked.Increment(ref idle) };
            // With 0 this instance makes no timed calls: idle stays 0 until PollNow, then becomes
            // exactly 1.
            off.Start(0);
            var polling = new SOLNOTECPolling { onTimedout = () => Interlocked.Increment(ref calls) };
            var watch = Stopwatch.StartNew();
            polling.Start(1);

            // Waits, rather than sleeps a fixed time, as a thread pool kept busy by earlier tests
            // can hold a timer call back; the second call must still not come before about 2 s.
            Assert.True(UpsStandIn.WaitFor(() => calls >= 2, 5000));
            // Neither call fires at Start, so the second call comes at about 1 + 1 = 2 s.
            Assert.True(watch.Elapsed.TotalSeconds >= 1.9);
            Assert.Equal(0, idle);
            off.PollNow();
            Assert.True(UpsStandIn.WaitFor(() => idle == 1, 5000));

            polling.Dispose();
            var before = calls;
            Thread.Sleep(1500);
            // No call may arrive after Dispose, even one already waiting in the timer.
            Assert.Equal(before, calls);
            Assert.Equal(1, idle);
        }

        [Fact]
        public void FailuresBackOffUpToTheCapAndSuccessRestoresTheInterval()
        {
            var watch = Stopwatch.StartNew();
            var times = new ConcurrentQueue<double>();
            // Declared first so the callback can call Failed and Succeeded on this same instance.
            SOLNOTECPolling polling = null;
            polling = new SOLNOTECPolling
            {
                backoffMaximum = 2,
                onTimedout = () =>
                {
                    times.Enqueue(watch.Elapsed.TotalSeconds);
                    // The first two calls fail and every later one succeeds.
                    if (times.Count < 3) polling.Failed(); else polling.Succeeded();
                },
            };
            polling.Start(4);
            // A failure before the first call replaces the 4 s interval with a 1 s wait. The two
            // failed calls make the wait grow, limited by backoffMaximum to 2 s, and the success
            // on the third call brings the 4 s interval back.
            polling.Failed();

            Assert.True(UpsStandIn.WaitFor(() => times.Count >= 4, 15000));
            polling.Dispose();
            var t = times.ToArray();
            // Waits of 1, 2 and 2 (capped) seconds, then the interval of 4.
            Assert.InRange(t[0], 0.8, 1.6);
            Assert.InRange(t[1] - t[0], 1.8, 2.6);
            Assert.InRange(t[2] - t[1], 1.8, 2.6);
            Assert.InRange(t[3] - t[2], 3.8, 4.8);
        }

        [Fact]
        public void AnExceptionFromTheCallGoesToOnExceptionAndPollingGoesOn()
        {
            var errors = new ConcurrentQueue<Exception>();
            using var polling = new SOLNOTECPolling
            {
                onTimedout = () => throw new InvalidOperationException("poll"),
                onException = (area, ex) => errors.Enqueue(ex),
            };
            polling.Start(1);

            // Two errors within 3.5 s show that the timer kept firing after the first throw.
            Assert.True(UpsStandIn.WaitFor(() => errors.Count >= 2, 3500));
            Assert.All(errors, e => Assert.Equal("poll", e.Message));
        }
    }
}
