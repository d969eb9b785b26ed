/*
 * Holds a 16-bit analog value and changes it in three ways: by direct set, by press-and-hold
 * stepping between Min and Max, or by a timed Ramp toward a target. Each change is made under
 * dSyncLock and bumps dEventId. raiseAnalog then delivers the latest value through onAnalog
 * outside the lock, with dProcessing letting only one thread deliver at a time. Each timer
 * captures dTimerId when created and stopTimer increments it, so ticks from a replaced or stopped
 * timer do nothing. Static helpers convert between 0–100 percentages and the 0–65535 range.
 */
using System;
using System.Linq;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace SOLNOTEC.Support
{
    public class SOLNOTECAnalog : IDisposable
    {
        /// <summary>
        /// Listeners.
        /// </summary>
        public event SOLNOTECAnalogChanged onAnalog;
        public Action<string, Exception> onException;

        public const ushort Crestron0Percent = 0;
        /// <summary>
        /// The 1% step used by ToCrestron and FromCrestron; 99 times it equals Crestron99Percent.
        /// </summary>
        public const ushort Crestron1Percent = 658;
        public const ushort Crestron99Percent = 65142;
        public const ushort Crestron100Percent = 65535;

        #region Properties

        private ushort dMin;
        private ushort dMax;
        private ushort dIncrementTimer;
        private ushort dStartTimer;
        private ushort dAnalog;

        /// <summary>
        /// The single active timer, stopped and replaced by every raise and Ramp call.
        /// </summary>
        private Timer dTimer;

        private readonly object dSyncLock = new object();
        /// <summary>
        /// Generation counter, bumped by stopTimer and compared by timer callbacks.
        /// </summary>
        private int dTimerId;

        /// <summary>
        /// dEventId counts value changes and dDrainedId is the last count delivered; they differ
        /// while a change is still unreported.
        /// </summary>
        private int dEventId;
        private int dDrainedId;
        /// <summary>
        /// 1 while a thread is delivering events in raiseAnalog, otherwise 0.
        /// </summary>
        private int dProcessing;

        /// <summary>
        /// Constructor.
        /// </summary>
        public SOLNOTECAnalog()
        {
            // Defaults: steps stay within 0..100, the first repeat comes after 250 ms, then one
            // every 100 ms.
            Min = 0;
            Max = 100;
            incrementTimer = 100;
            startTimer = 250;
        }

        // ToString
        public override string ToString() => $"{base.ToString()}=[{uShortValue}]";

        /// <summary>
        /// Minimum. Default is 0.
        /// </summary>
        public ushort Min
        {
            get { return dMin; }
            set { dMin = value; }
        }

        /// <summary>
        /// Maximum. Default is 100;
        /// </summary>
        public ushort Max
        {
            get { return dMax; }
            set { dMax = value; }
        }

        public ushort incrementTimer
        {
            get { return dIncrementTimer; }
            set { dIncrementTimer = value; }
        }

        public ushort startTimer
        {
            get { return dStartTimer; }
            set { dStartTimer = value; }
        }

        public ushort uShortValue
        {
            get { lock (dSyncLock) return dAnalog; }
            set { lock (dSyncLock) dAnalog = value; }
        }
        #endregion


        /// <summary>
        /// Digital convenience to raise analog.
        /// </summary>
        public void Raise(bool press)
        {
            // A press starts stepping upward; a release stops stepping and leaves the value where
            // it is.
            if (press)
                raise(true);
            else
                Stop();
        }

        /// <summary>
        /// Digital convenience to lower analog.
        /// </summary>
        public void Lower(bool press)
        {
            if (press)
                raise(false);
            else
                Stop();
        }

        /// <summary>
        /// Analog convenience to set analog.
        /// </summary>
        public void updateAnalog(ushort analog)
        {
            // Sets the value even when it is unchanged, so one onAnalog call always follows. The
            // value is not clamped to Min and Max.
            lock (dSyncLock)
                setAnalog(analog);
            raiseAnalog();
        }

        /// <summary>
        /// Stop ramping the analog (automatically stops after min or max reached).
        /// </summary>
        public void Stop()
        {
            // Bumps dTimerId even when there is no timer, so a tick already waiting for the lock
            // is ignored.
            lock (dSyncLock)
                stopTimer();
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Peform a gradual transition from the current state directly to the target. Specified
        /// in crestron-type percentages.
        /// </summary>
        public void Ramp(ushort target)
        {
            // Spreads the change over about two seconds, with ticks no faster than 150 ms. The
            // target is not clamped to Min and Max.
            lock (dSyncLock)
            {
                stopTimer();

                var previous = dAnalog;
                if (target == previous)
                {
                    setAnalog(target);
                }
                else
                {
                    // Time
                    var rampTimeMs = 2000d / Math.Abs(target - previous);

                    // Percentage
                    var rampSteps = 1;
                    // Example: from 0 to 40 gives 2000/40 = 50 ms, so the step becomes
                    // round(150/50)+1 = 4 per 150 ms tick, which is ten ticks over 1.5 s.
                    if (rampTimeMs < 150d)
                    {
                        rampSteps = (int)Math.Round(150d / rampTimeMs) + 1;
                        rampTimeMs = 150d;
                    }

                    // Direction
                    var increment = target > previous;

                    // Read after stopTimer, so this timer owns the new generation.
                    var timerId = dTimerId;
                    dTimer = new Timer(rampTimeMs) { AutoReset = true };
                    dTimer.Elapsed += (sender, e) =>
                    {
                        // The generation check and the adjustment share one lock section, so a
                        // Stop or a new Ramp cannot come between them. Ticks stop once stopTimer
                        // changes dTimerId.
                        lock (dSyncLock)
                        {
                            if (timerId != dTimerId)
                                return;
                            // Adjust
                            dAnalog = increment ? (ushort)Math.Min(dAnalog + rampSteps, target) : (ushort)Math.Max(dAnalog - rampSteps, target);

                            // Hit ceiling
                            if (dAnalog == target)
                                stopTimer();
                            Interlocked.Increment(ref dEventId);
                        }
                        // Delivery happens outside the lock, so listeners can call back into this
                        // object.
                        raiseAnalog();
                    };
                    dTimer.Start();
                    return;
                }
            }

            // Reached only when the value is already at the target; it reports the value once.
            raiseAnalog();
        }

        // #####################
        // #                   #
        // #    Convenience    #
        // #                   #
        // #####################
        #region Convenience

        /// <summary>
        /// Convenience method to go from percentage (0-100) to Crestron (0-65535).
        /// </summary>
        public static ushort ToCrestron(int percentage)
        {
            // The clamp keeps 100 × 658 from overflowing; 50 gives 32900.
            if (percentage <= 0)
                return Crestron0Percent;
            if (percentage >= 100)
                return Crestron100Percent;
            return (ushort)(percentage * Crestron1Percent);
        }

        /// <summary>
        /// Convenience method to go from Crestron (0-65535) to percentage (0-100).
        /// </summary>
        public static ushort FromCrestron(ushort analog)
        {
            if (analog == Crestron100Percent)
                return 100;
            // Rounds to nearest: 329 gives 1, 328 gives 0, and 65142 gives 99.
            return (ushort)((analog / (float)Crestron1Percent) + 0.5f);
        }

        /// <summary>
        /// Proportional value scaling.
        /// </summary>
        public static short Scale(short value, short inLow, short inHigh, short outLow, short outHigh)
        {
            // Equal input bounds would divide by zero, so outLow is returned.
            if (inHigh == inLow)
                return outLow;

            // Example: 5 in 0..10 mapped to 0..100 gives 50. The result is truncated toward zero,
            // and inputs outside the range extrapolate.
            return (short)((float)(value - inLow) / (inHigh - inLow) * (outHigh - outLow) + outLow);
        }

        public ushort IncrementCrestron(ushort percentage)
        {
            // Steps by one without passing Max; at or above Max the input is returned unchanged.
            if (percentage < Max)
                percentage += 1;
            return percentage;
        }

        public ushort DecrementCrestron(ushort percentage)
        {
            if (percentage > Min)
                percentage -= 1;
            return percentage;
        }

        #endregion



        // ##################
        // #                #
        // #    Privates    #
        // #                #
        // ##################
        #region Privates

        /// <summary>
        /// Single strategy for driving the internal functionality.
        /// </summary>
        private void raise(bool up)
        {
            // The first step is applied at once. If there is room for more, a one-shot timer fires
            // after startTimer, then re-arms every incrementTimer until Min or Max is reached or
            // stopTimer is called.
            lock (dSyncLock)
            {
                stopTimer();
                if (incrementNextStep(up))
                {
                    var timerId = dTimerId;
                    // Intervals are kept at 1 ms or more, because System.Timers.Timer rejects a
                    // zero interval.
                    dTimer = new Timer(Math.Max((int)startTimer, 1)) { AutoReset = false };
                    dTimer.Elapsed += (sender, e) =>
                    {
                        lock (dSyncLock)
                        {
                            if (timerId != dTimerId)
                                return;
                            // Each tick takes one step and re-arms only if another step is
                            // possible.
                            if (incrementNextStep(up))
                            {
                                dTimer.Interval = Math.Max((int)incrementTimer, 1);
                                dTimer.Start();
                            }
                            else
                                stopTimer();
                        }
                        raiseAnalog();
                    };
                    dTimer.Start();
                }
            }
            raiseAnalog();
        }

        // Move current analog, up or down, if possible; indicate if it is possible to repeat the increment.
        private bool incrementNextStep(bool up)
        {
            // Called with dSyncLock held. Example: with Max 100 and a value of 99 going up, the
            // value becomes 100 and the result is false, so no timer is started.
            var analog = dAnalog;
            ushort next;
            if (up)
                next = analog < Max ? (ushort)(analog + 1) : Max;
            else
                next = analog > Min ? (ushort)(analog - 1) : Min;

            setAnalog(next);

            if (!up)
                return next > Min;
            else
                return next < Max;
        }

        /// <summary>
        /// Every set bumps dEventId, even when the value is unchanged, so raiseAnalog reports it.
        /// </summary>
        private void setAnalog(ushort analog)
        {
            dAnalog = analog;
            Interlocked.Increment(ref dEventId);
        }

        private void stopTimer()
        {
            Interlocked.Increment(ref dTimerId);
            if (dTimer == null)
                return;

            dTimer.Stop();
            dTimer.Dispose();
            dTimer = null;
        }

        private void raiseAnalog()
        {
            while (true)
            {
                // Another thread is already delivering, and its loop will pick up this change.
                if (Interlocked.CompareExchange(ref dProcessing, 1, 0) != 0)
                    return;

                ushort eventAnalog;
                try
                {
                    while (true)
                    {
                        lock (dSyncLock)
                        {
                            if (dEventId == dDrainedId)
                                break;

                            // Only the latest value is delivered, so several changes in between
                            // collapse into one call.
                            dDrainedId = dEventId;
                            eventAnalog = dAnalog;
                        }

                        try
                        {
                            onAnalog?.Invoke(eventAnalog);
                        }
                        catch (Exception ex)
                        {
                            // Listener exceptions are reported with an empty area and do not stop
                            // delivery.
                            onException?.Invoke("", ex);
                        }
                    }
                }
                finally
                {
                    // Cleared in finally, so a thrown error cannot leave delivery blocked.
                    Volatile.Write(ref dProcessing, 0);
                }

                // Checks again after clearing the flag. Without this, a change made while the flag
                // was still set would go unreported, so the loop tries to take the flag again.
                lock (dSyncLock)
                {
                    if (dEventId == dDrainedId)
                        break;
                }
            }
        }
        #endregion
    }
}
