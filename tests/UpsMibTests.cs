/*
 * Tests SOLNOTECUpsMib, the monitor the driver keeps for each address, against the agents that
 * ups.sh runs. Monitor() builds one with a 1 s timeout and an hour-long interval, so polls happen
 * only when a test calls pollingUpdate or Refresh. Its callbacks record into the instance fields.
 * Link probes the address, settles the version and MIB, reads the values and adds the OnBattery
 * and BatteryLow devices; later polls send onUpdate only for devices whose state changed.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Reflection;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Xunit;
using static SOLNOTEC.Tests.UpsStandIn;

namespace SOLNOTEC.Tests
{
    [Collection("ups")]
    public class UpsMibTests
    {
        const int OutputSource = -45249556, Runtime = -45250378;

        readonly ConcurrentQueue<SOLNOTECBaseDevice> added = new(), updated = new();
        readonly ConcurrentQueue<string> errors = new();
        /// <summary>
        /// invalid counts onInvalidIP calls and status counts onStatus calls, across every monitor
        /// a test builds.
        /// </summary>
        int invalid, status;

        // Set up and linked the way the driver links a monitor.
        SOLNOTECUpsMib Monitor(bool traps = false) => new SOLNOTECUpsMib
        {
            useTraps = traps,
            timeoutSeconds = 1,
            pollingSeconds = 3600,
            lowRuntimeMinutes = 5,
            onAdd = added.Enqueue,
            onUpdate = updated.Enqueue,
            onError = errors.Enqueue,
            onInvalidIP = () => invalid++,
            onStatus = m => status++,
        };

        [Fact]
        public void StandardUnitIsReadWithItsIdentity()
        {
            using var ups = Monitor();
            Assert.True(ups.Link(Standard, "public", StandardPort));

            Assert.True(ups.isLinked);
            Assert.Equal(SOLNOTECSnmpVersion.V2c, ups.Version);
            Assert.Equal((2, 3, 0L, 30, 100, 273.5, 25), (ups.BatteryStatus, ups.OutputSource, ups.SecondsOnBattery, ups.RuntimeMinutes, ups.BatteryPercent, ups.BatteryVoltage, ups.Temperature));
            Assert.Equal((230.0, 50.0, 230.0, 20, 0), (ups.InputVoltage, ups.InputFrequency, ups.OutputVoltage, ups.LoadPercent, ups.AlarmsPresent));
            Assert.Equal(("Rack UPS", "Example Power", "EP-1500", "2.4"), (ups.Name, ups.Manufacturer, ups.Model, ups.FirmwareVersion));
            // Link adds the two devices in this order, once each.
            Assert.Equal(new SOLNOTECBaseDevice[] { ups.OnBattery, ups.BatteryLow }, added);
            Assert.Equal(1, status);
            // The first reading sets the initial states without sending updates.
            Assert.Empty(updated);
        }

        [Fact]
        public void VendorUnitIsReadThroughTheVendorList()
        {
            using var ups = Monitor();
            Assert.True(ups.Link(Vendor, "public", VendorPort));

            Assert.Equal((2, 3, 30, 100, 273.0, 24, 25), (ups.BatteryStatus, ups.OutputSource, ups.RuntimeMinutes, ups.BatteryPercent, ups.BatteryVoltage, ups.Temperature, ups.LoadPercent));
            Assert.Equal((230.1, 50.0, 230.0), (ups.InputVoltage, ups.InputFrequency, ups.OutputVoltage));
            Assert.Equal(("Vendor UPS", "", "VP-2000", "3.1"), (ups.Name, ups.Manufacturer, ups.Model, ups.FirmwareVersion));
            Assert.Equal(2, added.Count);
        }

        [Fact]
        public void BatteryStatesFollowTheReadingsAndAreSentOnlyOnChange()
        {
            using var ups = Monitor();
            Assert.True(ups.Link(Standard, "public", StandardPort));
            try
            {
                Set(Standard, StandardPort, (OutputSource, "i", "5"), (Runtime, "i", "5"));
                // Refresh polls on another thread, so the test waits; pollingUpdate below runs on
                // this thread and can be asserted straight after.
                ups.Refresh();
                Assert.True(WaitFor(() => updated.Count == 2));
                Assert.True(ups.OnBattery.isOn && ups.BatteryLow.isOn);
                Assert.Contains(ups.OnBattery, updated);
                Assert.Contains(ups.BatteryLow, updated);

                // With lowRuntimeMinutes at 5, a runtime of 5 sets BatteryLow and 6 clears it,
                // giving a third update.
                Set(Standard, StandardPort, (Runtime, "i", "6"));
                ups.pollingUpdate();
                Assert.False(ups.BatteryLow.isOn);
                Assert.Equal(3, updated.Count);

                ups.pollingUpdate();
                // A poll with unchanged readings sends nothing.
                Assert.Equal(3, updated.Count);
            }
            finally
            {
                Set(Standard, StandardPort, (OutputSource, "i", "3"), (Runtime, "i", "30"));
            }
            ups.pollingUpdate();
            Assert.False(ups.OnBattery.isOn || ups.BatteryLow.isOn);
        }

        [Fact]
        public void ThreeFailedPollsForgetVersionAndMibUntilTheUnitAnswersAgain()
        {
            using var ups = Monitor();
            Assert.True(ups.Link(Standard, "public", StandardPort));
            try
            {
                // Stops only the standard agent, so the vendor and bare agents keep running.
                Script("stop", "standard");
                ups.pollingUpdate();
                ups.pollingUpdate();
                Assert.NotNull(ups.Version);
                ups.pollingUpdate();
                // The first two failed polls keep the version; only the third clears the version
                // and MIB and marks the devices unavailable.
                Assert.Null(ups.Version);
                Assert.Equal("", ups.Mib);
                Assert.False(ups.OnBattery.isAvailable);
            }
            finally
            {
                Script("start", "standard");
            }
            // One answered poll finds the version and MIB again.
            ups.pollingUpdate();
            Assert.Equal(SOLNOTECSnmpVersion.V2c, ups.Version);
            Assert.NotEqual("", ups.Mib);
            Assert.True(ups.OnBattery.isAvailable);
        }

        [Fact]
        public void ATrapPollsAtOnceAndABusyTrapPortIsReportedOncePerProcess()
        {
            using (var ups = Monitor(traps: true))
            {
                Assert.True(ups.Link(Standard, "public", StandardPort));
                Assert.True(ups.isListening);
                Trap("2c", 162);
                // status is 1 from Link and 2 from the poll the trap starts.
                Assert.True(WaitFor(() => status == 2, 3000));
            }

            // The flag is static, so an earlier test in this process could already have set it;
            // resetting it lets this test see the warning.
            typeof(SOLNOTECUpsMib).GetField("trapWarningShown", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            // Holds port 162 so that neither monitor can listen.
            using var taken = new UdpClient(162);
            using var first = Monitor(traps: true);
            using var second = Monitor(traps: true);
            Assert.True(first.Link(Standard, "public", StandardPort));
            Assert.True(second.Link(Vendor, "public", VendorPort));
            Assert.False(first.isListening);
            // Both monitors failed to bind, but the warning appears only once.
            Assert.Single(errors);
            first.Refresh();
            // Counting on from 2: first.Link makes 3, second.Link 4, and Refresh 5, so polling
            // still works without traps.
            Assert.True(WaitFor(() => status == 5, 3000));
        }

        [Fact]
        public void CheckLoginTellsWhetherAnAddressAnswersAsAUps()
        {
            var ups = Monitor();
            // Gives true for a UPS, false for an agent that answers with no UPS, and null for a
            // blank address or no answer.
            Assert.True(ups.checkLogin(Standard, "public", StandardPort));
            Assert.False(ups.checkLogin(Bare, "public", BarePort));
            Assert.Null(ups.checkLogin(" ", "public", StandardPort));
            Assert.Null(ups.checkLogin(Standard, "public", ClosedPort));
        }

        [Fact]
        public void LinkReportsABlankAddressNothingAnsweringAndAnAgentWithNoUps()
        {
            using var ups = Monitor();
            Assert.False(ups.Link(" ", "public", StandardPort));
            Assert.Equal(1, invalid);

            Assert.False(ups.Link(Standard, "public", ClosedPort));
            // A blank address and an address with nothing answering both go to onInvalidIP, not
            // onError.
            Assert.Equal(2, invalid);
            Assert.Empty(errors);

            Assert.False(ups.Link(Bare, "public", BarePort));
            Assert.Equal(2, invalid);
            Assert.Single(errors);
            ups.pollingUpdate();
            // The agent with no UPS is reported once, and a later poll does not repeat it.
            Assert.Single(errors);
            Assert.Empty(added);
        }
    }
}
