/*
 * Tests the Platform driver end to end against the agents that ups.sh runs. Driver() builds each
 * driver with a logger and device factory that push errors and added or changed paired sensors
 * into the instance queues. Apply then hands it an address list, and each test waits on those
 * queues. Traps sent to port 162 and snmpset changes move the sensors, and TrapPortFree shows
 * whether the driver still holds the trap port. xUnit makes a new instance per test, so the queues
 * start empty each time, and the "ups" collection shares one running UpsStandIn.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.SnmpUps.Platform;
using Xunit;
using static SOLNOTEC.Tests.UpsStandIn;

namespace SOLNOTEC.Tests
{
    [Collection("ups")]
    public class PlatformTests
    {
        /// <summary>
        /// The driver's callbacks fill these from its own threads, so they are concurrent queues.
        /// The factory casts every device it gets, so any other device type would throw
        /// InvalidCastException.
        /// </summary>
        readonly ConcurrentQueue<CPLLCSDKPairedBinarySensor> added = new(), changed = new();
        readonly ConcurrentQueue<string> errors = new();

        class Log : DriverLogger
        {
            public Action<string> onError;
            /// <summary>
            /// Calls onError directly; Driver() always sets it.
            /// </summary>
            public override void Error(string message) => onError(message);
        }

        // Created and configured the way the host does it.
        Platform Driver() => new Platform(new DriverControllerCreationArgs { Id = "ups" }, new DriverImplementationResources
        {
            Logger = new Log { onError = errors.Enqueue },
            SystemMonitor = new SystemMonitor(),
            DeviceFactory = new DeviceFactory
            {
                onAdded = d => added.Enqueue((CPLLCSDKPairedBinarySensor)d),
                onChanged = d => changed.Enqueue((CPLLCSDKPairedBinarySensor)d),
            },
        });

        /// <summary>
        /// Sends one value, the address list, as an initial load of the address step and returns
        /// what ApplyValues gives. The tests read null as accepted and read Errors keys when the
        /// list is rejected.
        /// </summary>
        static ConfigurationItemErrors Apply(Platform driver, string addresses) =>
            driver.ConfigurationController.ApplyValues(DataDrivenConfigurationController.ApplyConfigurationAction.InitialLoad, Strings.stepIPAddress,
                new Dictionary<string, DriverEntityValue?> { [Strings.configIPAddresses] = new DriverEntityValue(addresses) });

        static bool TrapPortFree()
        {
            // Binding succeeds only while no socket holds port 162. The using frees it at once, so
            // the check itself never keeps the port.
            try { using var udp = new UdpClient(162); return true; }
            catch (SocketException) { return false; }
        }

        [Fact]
        public void TheDriverOffersItsAddressStep()
        {
            using var driver = Driver();
            var definition = driver.ConfigurationController.Definition;

            Assert.Equal("http://www.driver-vendor.example/UPS/SNMP", definition.Steps.Single(s => s.Id == Strings.stepIPAddress).LearnMoreUrl);
            // Assert.Equal compares sequences in order, so the step must define its items in
            // exactly this order.
            Assert.Equal(new[] { Strings.configIPAddresses, Strings.configPublicCommunity, Strings.configLowRuntimeMinutes, CPLLCIO.cPollingSeconds },
                definition.Items.Where(i => i.StepId == Strings.stepIPAddress).Select(i => i.Id));
        }

        [Fact]
        public void ApplyingTwoAddressesPairsTwoSensorsForEachUps()
        {
            using var driver = Driver();
            Assert.Null(Apply(driver, $"{Standard}:{StandardPort}; {Vendor}:{VendorPort}"));

            Assert.True(WaitFor(() => added.Count == 4));
            Assert.Equal(2, added.Count(s => s.ControllerId.EndsWith(Strings.onBatteryPairedKeySubstring) && s.Name.EndsWith(SOLNOTEC.Support.Strings.onBatteryPairedNameDesc)));
            Assert.Equal(2, added.Count(s => s.ControllerId.EndsWith(Strings.lowBatteryPairedKeySubstring) && s.Name.EndsWith(SOLNOTEC.Support.Strings.lowBatteryPairedNameDesc)));
            // Both agents start on mains with 30 minutes of runtime, so every new sensor is online
            // and off.
            Assert.All(added, s => Assert.True(s.isOnline && !s.Value));
            Assert.Equal(4, driver.PairedDevices.Count);
        }

        [Fact]
        public void PairedSensorsFollowTheUpsOnceForEachChange()
        {
            using var driver = Driver();
            Apply(driver, $"{Standard}:{StandardPort}");
            Assert.True(WaitFor(() => added.Count == 2));
            try
            {
                // These are the ids that UpsMibTests names OutputSource and Runtime; values 5 and
                // 2 turn both sensors on. The trap then makes the driver poll at once instead of
                // waiting for its interval.
                Set(Standard, StandardPort, (-45249556, "i", "5"), (-45250378, "i", "2"));
                Trap("2c", 162);
                Assert.True(WaitFor(() => changed.Count == 2, 3000));
                Assert.All(added, s => Assert.True(s.Value));
            }
            finally
            {
                // Puts back 3 and 30, the readings the other tests expect from the standard unit,
                // even when an assert above fails.
                Set(Standard, StandardPort, (-45249556, "i", "3"), (-45250378, "i", "30"));
            }
            Trap("2c", 162);
            Assert.True(WaitFor(() => changed.Count == 4, 3000));
            // After the fourth change, the pause and recount show that no repeat update follows
            // for an unchanged state.
            Thread.Sleep(500);
            Assert.Equal(4, changed.Count);
            Assert.All(added, s => Assert.False(s.Value));
        }

        [Fact]
        public void ApplyingAgainRelinksOnlyWhatChanged()
        {
            using var driver = Driver();
            // The bare agent holds no UPS, so nothing is paired and the driver keeps rebuilding;
            // each link reports the missing UPS once.
            Apply(driver, $"{Bare}:{BarePort}");
            Assert.True(WaitFor(() => errors.Count == 1));
            // The driver keeps port 162 bound while it rebuilds the link.
            Assert.False(TrapPortFree());

            Apply(driver, $"{Bare}:{BarePort}");
            // Applying the same address again must not relink, so no second error may appear
            // during this pause.
            Thread.Sleep(1500);
            Assert.Single(errors);

            // A new port counts as a change, so the link is rebuilt and reports the missing UPS
            // once more.
            Apply(driver, $"{Bare}:{BarePort + 1}");
            Assert.True(WaitFor(() => errors.Count == 2));

            var result = Apply(driver, "");
            Assert.Contains(Strings.configIPAddresses, result.Errors.Keys);
            // After the empty list is rejected, no monitor holds the trap port any more.
            Assert.True(TrapPortFree());
            Assert.Empty(added);
        }

        [Fact]
        public void DebuggingPushesTheConsoleIntoEveryMonitor()
        {
            var console = new StringWriter();
            var stdout = Console.Out;
            using var driver = Driver();
            Apply(driver, $"{Standard}:{StandardPort}");
            Assert.True(WaitFor(() => added.Count == 2));
            try
            {
                // The monitor writes from its own threads while the test reads, so the writer is
                // synchronized.
                Console.SetOut(TextWriter.Synchronized(console));
                driver.isTesting = true;
                Trap("2c", 162);
                // The monitor's lines from setConsole and from the poll the trap started.
                Assert.True(WaitFor(() => console.ToString().Contains(Oid(-45249931)) && console.ToString().Contains(Oid(-45249164)), 3000));

                driver.isTesting = false;
                // Clearing here means the check below sees only output made after isTesting went
                // false.
                console.GetStringBuilder().Clear();
                Trap("2c", 162);
                Thread.Sleep(1500);
                Assert.Equal("", console.ToString());
            }
            finally
            {
                // Restores the real console so that later tests do not write into this buffer.
                Console.SetOut(stdout);
            }
        }

        [Fact]
        public void DisposeStopsEveryMonitor()
        {
            // No using here, because the test calls Dispose itself and checks what follows.
            var driver = Driver();
            Apply(driver, $"{Standard}:{StandardPort}");
            Assert.True(WaitFor(() => added.Count == 2));

            driver.Dispose();
            Assert.True(TrapPortFree());
            Assert.All(added, s => Assert.False(s.isOnline));
            // A trap sent after Dispose must change no sensor.
            Trap("2c", 162);
            Thread.Sleep(1000);
            Assert.Empty(changed);
        }
    }
}
