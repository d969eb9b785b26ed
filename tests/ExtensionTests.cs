/*
 * Tests the platform-extension base through a small Clock extension built on a fresh SnmpUps
 * platform. They cover polling, exceptions from a poll reaching onExtensionException, the
 * debugging flag and applied settings, pausing while the licence is lost, cleanup on Dispose, a
 * disconnect that stops one extension only, and the current mode of an interlock list. Polling
 * runs on another thread, so the tests wait on the tick counter with a time limit instead of
 * reading it once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class ExtensionTests
    {
        /// <summary>
        /// Each call builds a new platform with id "ups" and its own logger, monitor and device
        /// factory, so tests share no owner unless they reuse one result; LibraryTests reuses this
        /// too.
        /// </summary>
        public static CPLLCSDKPlatform Owner() => new SDK.SnmpUps.Platform.Platform(new DriverControllerCreationArgs { Id = "ups" },
            new DriverImplementationResources { Logger = new DriverLogger(), SystemMonitor = new SystemMonitor(), DeviceFactory = new DeviceFactory() });

        public class Clock : CPLLCSDKPlatformExtension
        {
            /// <summary>
            /// ticks is raised by the polling thread and read by the test thread, hence the
            /// Interlocked increment; cleanups counts runs of disposeWrapper.
            /// </summary>
            public int ticks, cleanups;
            /// <summary>
            /// Once set, every later poll throws, which lets a test check that poll failures are
            /// reported and not lost.
            /// </summary>
            public bool fail;
            public readonly ConcurrentQueue<string> lines = new();

            public Clock(CPLLCSDKPlatform owner, string id = "clock") : base(owner, id)
            {
                // The validation and step-change delegates are null; ApplyValues calls only the
                // apply delegate, so applying a step goes straight to ApplyConfigurationItems.
                Controller = new DelegateDataDrivenConfigurationController(new ConfigurationArgs(), ApplyConfigurationItems, null, null);
                disposeWrapper = () => cleanups++;
                onExtensionConsole += lines.Enqueue;
                // Polling starts in the constructor, so ticks can arrive before the test body
                // runs.
                startPolling(50);
            }

            public DataDrivenConfigurationController Controller { get; }

            protected override void onUpdate()
            {
                Interlocked.Increment(ref ticks);
                if (fail) throw new InvalidOperationException("tick");
            }

            protected override void onLicenseExpired() => onConsole("expired");

            protected override void onIsLicensed() => onConsole("licensed");

            public bool Ticking()
            {
                // Snapshot first, so only a tick after this call counts; a false result takes the
                // whole 2000 ms wait.
                var before = ticks;
                return UpsStandIn.WaitFor(() => ticks > before, 2000);
            }
        }

        [Fact]
        public void AnExtensionPollsReportsAndTakesItsSettings()
        {
            using var clock = new Clock(Owner());
            var errors = new ConcurrentQueue<string>();
            clock.onExtensionException += (area, ex) => errors.Enqueue(ex.Message);
            Assert.True(clock.Ticking());

            // From now on each poll throws "tick", and the handler queues the message.
            clock.fail = true;
            Assert.True(UpsStandIn.WaitFor(() => errors.Count > 0, 1000));
            Assert.Equal("tick", errors.ToArray()[0]);

            // Turning debugging on is expected to set isTesting on both the extension and its
            // Settings.
            clock.onDebuggingStateChange(true);
            Assert.True(clock.isTesting && clock.Settings.isTesting);
            Assert.False(clock.hasApplied);
            // An empty values dictionary is enough for hasApplied to become true.
            clock.Controller.ApplyValues(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, "step", new Dictionary<string, DriverEntityValue?>());
            Assert.True(clock.hasApplied);
        }

        [Fact]
        public void NoPollingWhileTheLicenceIsLost()
        {
            using var clock = new Clock(Owner());
            clock.onLicenseStateChanged(false);
            Assert.Contains("expired", clock.lines);
            // The pause lets a poll that was already running finish, so a late tick cannot make
            // Ticking true.
            Thread.Sleep(100);
            Assert.False(clock.Ticking());

            clock.onLicenseStateChanged(true);
            Assert.Contains("licensed", clock.lines);
            Assert.True(clock.Ticking());
        }

        [Fact]
        public void DisposeCleansUpOnce()
        {
            // Not declared with using, because the test calls Dispose twice itself.
            var clock = new Clock(Owner());
            clock.Dispose();
            clock.Dispose();
            // The second Dispose must not run disposeWrapper again.
            Assert.Equal(1, clock.cleanups);
            Assert.False(clock.Ticking());
        }

        [Fact]
        public void ADisconnectStopsOnlyThatExtensionsPolling()
        {
            // Both clocks share one owner, so the test shows that first's disconnect leaves second
            // polling.
            var owner = Owner();
            using var first = new Clock(owner, "first");
            using var second = new Clock(owner, "second");
            first.onPlatformDisconnect();
            Thread.Sleep(100);
            Assert.False(first.Ticking());
            Assert.True(second.Ticking());
        }

        [Fact]
        public void AnInterlockListMakesOneModeCurrent()
        {
            using var clock = new Clock(Owner());
            var list = new CPLLCSDKDeviceListInterlock(clock, new SOLNOTECListButtonsDevice { Name = "Fan" }, "Mode", 3);
            list.setMode("Low");
            Assert.Equal("Low", list.Current);
            list.setMode("High");
            Assert.Equal("High", list.Current);
        }

        [Fact]
        public void AnInterlockListHasNoCurrentModeBeforeAny()
        {
            using var clock = new Clock(Owner());
            // Before any setMode, Current is the empty string, not null.
            Assert.Equal("", new CPLLCSDKDeviceListInterlock(clock, new SOLNOTECListButtonsDevice { Name = "Fan" }, "Mode").Current);
        }
    }
}
