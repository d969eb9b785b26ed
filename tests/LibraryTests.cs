/*
 * Tests SOLNOTECAnalog (reporting, raise and lower within their bounds, ramps, conversions),
 * SOLNOTECBroadcast sending over UDP and how it routes failures, and PlatformPair creating paired
 * objects from a domain name. reported gathers every value that onAnalog delivers during one test.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class LibraryTests
    {
        readonly ConcurrentQueue<ushort> reported = new();

        SOLNOTECAnalog Analog(ushort max = 100)
        {
            // Short startTimer and incrementTimer values keep the stepping tests quick; Max is the
            // bound that Raise stops at.
            var analog = new SOLNOTECAnalog { Max = max, startTimer = 20, incrementTimer = 10 };
            analog.onAnalog += reported.Enqueue;
            return analog;
        }

        [Fact]
        public void AnAnalogValueIsSetAndReportedOnce()
        {
            using var analog = Analog();
            analog.updateAnalog(7);
            analog.updateAnalog(7);
            // Each updateAnalog call reports, even when the value is unchanged.
            Assert.Equal(new ushort[] { 7, 7 }, reported);
            Assert.Equal(7, analog.uShortValue);
        }

        [Fact]
        public void RaiseAndLowerStepUntilTheirBoundOrARelease()
        {
            using var analog = Analog(max: 5);
            // With Max 5, raising stops at 5 and stays there, and the last report is 5.
            analog.Raise(true);
            Assert.True(UpsStandIn.WaitFor(() => analog.uShortValue == 5, 2000));
            Thread.Sleep(100);
            Assert.Equal(5, analog.uShortValue);
            Assert.Equal((ushort)5, reported.Last());

            // With the bound raised to 1000, a release partway up freezes the value: it must have
            // passed 5 and must not move during the next 200 ms.
            analog.Max = 1000;
            analog.Raise(true);
            Thread.Sleep(200);
            analog.Raise(false);
            var released = analog.uShortValue;
            Thread.Sleep(200);
            Assert.InRange(released, (ushort)7, (ushort)999);
            Assert.Equal(released, analog.uShortValue);

            // The longer wait covers stepping all the way down from the released value.
            analog.Lower(true);
            Assert.True(UpsStandIn.WaitFor(() => analog.uShortValue == 0, 5000));
        }

        [Fact]
        public void ARampReachesItsTargetAndReportsIt()
        {
            using var analog = Analog();
            analog.Ramp(40);
            Assert.True(UpsStandIn.WaitFor(() => reported.LastOrDefault() == 40, 4000));
            // More than two reports show that the ramp passes through values on the way to 40.
            Assert.True(reported.Count > 2);
            Assert.Equal(40, analog.uShortValue);
        }

        [Fact]
        public void ConversionsHoldAtTheirEdges()
        {
            // These cases fit a factor of 658 with clamping: 1→658, 50→32900, 99→65142, 100 and
            // 150 clamp to 65535, and -5 to 0. Going back, they fit rounding to the nearest with
            // halves up: 328→0, 329→1, 65535→100.
            Assert.Equal(new ushort[] { 0, 658, 32900, 65142, 65535, 65535 }, new[] { -5, 1, 50, 99, 100, 150 }.Select(SOLNOTECAnalog.ToCrestron));
            Assert.Equal(new ushort[] { 0, 0, 1, 99, 100 }, new ushort[] { 0, 328, 329, 65142, 65535 }.Select(SOLNOTECAnalog.FromCrestron));
            Assert.Equal(50, SOLNOTECAnalog.Scale(5, 0, 10, 0, 100));
            // A zero-width input range 3–3 yields the output low bound, 7.
            Assert.Equal(7, SOLNOTECAnalog.Scale(5, 3, 3, 7, 100));
        }

        [Fact]
        public void ABroadcastArrivesAsAscii()
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndPoint.
            using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var port = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
            // onException rethrows, so any send failure fails the test.
            using var broadcast = new SOLNOTECBroadcast(port) { onException = (area, ex) => throw ex };
            broadcast.Send("on battery é", IPAddress.Loopback);

            var from = new IPEndPoint(IPAddress.Any, 0);
            // The expected bytes match ASCII encoding, where é becomes ?.
            Assert.Equal("on battery ?", Encoding.ASCII.GetString(listener.Receive(ref from)));
        }

        [Fact]
        public void BroadcastFailuresGoToOnException()
        {
            var errors = new ConcurrentQueue<Exception>();
            // Failures are queued here, not thrown, so the test can inspect them in order.
            var broadcast = new SOLNOTECBroadcast(15000) { onException = (area, ex) => errors.Enqueue(ex) };
            broadcast.Send("x", null);
            broadcast.Dispose();
            broadcast.Send("x", IPAddress.Loopback);
            // A null address gives ArgumentNullException, and a send after Dispose gives
            // ObjectDisposedException.
            Assert.IsType<ArgumentNullException>(errors.ToArray()[0]);
            Assert.IsType<ObjectDisposedException>(errors.ToArray()[1]);
        }

        [Fact]
        public void APairedObjectIsCreatedFromItsDomainName()
        {
            var owner = ExtensionTests.Owner();
            var door = new SOLNOTECRelayDevice { ID = "door", Name = "Door", isAvailable = true, isOn = true };

            var sensor = Assert.IsType<CPLLCSDKPairedBinarySensor>(PlatformPair.CreatePairedObject("Platform.CPLLCSDKPairedBinarySensor", owner, door, true));
            // The sensor takes its ControllerId and Name from the relay, its Value from isOn, and
            // isTesting from the last argument.
            Assert.Equal(("door", "Door", true, true), (sensor.ControllerId, sensor.Name, sensor.Value, sensor.isTesting));
            // An unknown name yields null and does not throw.
            Assert.Null(PlatformPair.CreatePairedObject("Platform.Unknown", owner, door));
        }
    }
}
