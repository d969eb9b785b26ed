/*
 * Checks SOLNOTECSnmp.Get and SOLNOTECSnmpTrapListener on their own. Get runs against the ups.sh
 * agents, a port where nothing listens, and a local socket that answers with a bad packet. Get
 * returns values keyed by the requested OID strings, or null with lastError set. The listener
 * tests send real traps with snmptrap.
 */
using System.Diagnostics;
using System.Linq;
using SOLNOTEC.Support;
using Xunit;
using static SOLNOTEC.Tests.UpsStandIn;

namespace SOLNOTEC.Tests
{
    [Collection("ups")]
    public class SnmpTests
    {
        // The standard unit's battery status, runtime, output source and name.
        static readonly string[] Oids = { Oid(-45250308), Oid(-45250378), Oid(-45249556), Oid(-45250853) };

        [Theory]
        [InlineData(SOLNOTECSnmpVersion.V2c)]
        [InlineData(SOLNOTECSnmpVersion.V1)]
        public void GetReadsEveryRequestedOidAndMarksTheMissingOnes(SOLNOTECSnmpVersion version)
        {
            // With retries at 0, Get makes a single attempt.
            using var snmp = new SOLNOTECSnmp { timeoutMs = 1000, retries = 0 };
            var missing = Oid(-1);
            // Adds one OID that the agent lacks, so the result must hold 4 + 1 = 5 entries.
            var values = snmp.Get(Standard, "public", Oids.Append(missing).ToArray(), version, StandardPort);

            Assert.NotNull(values);
            Assert.Equal(5, values.Count);
            Assert.Equal(2, values[Oids[0]].asLong);
            Assert.Equal("30", values[Oids[1]].asString);
            Assert.Equal("Rack UPS", values[Oids[3]].asString);
            // A text reading has no number, while a number can also be read as text (as shown
            // above).
            Assert.Null(values[Oids[3]].asLong);
            // A missing OID stays in the result and is marked, so the other values still come
            // back.
            Assert.True(values[missing].isMissing);
            Assert.False(values[Oids[2]].isMissing);
        }

        [Fact]
        public void GetFromAClosedPortGivesNullAfterEveryTry()
        {
            using var snmp = new SOLNOTECSnmp { timeoutMs = 300, retries = 2 };
            var watch = Stopwatch.StartNew();

            Assert.Null(snmp.Get(Standard, "public", Oids, SOLNOTECSnmpVersion.V2c, ClosedPort));
            // Three tries (the first plus 2 retries) at 300 ms each take at least 900 ms; the
            // lower bound of 850 allows for timer slack.
            Assert.InRange(watch.ElapsedMilliseconds, 850, 3000);
            Assert.Contains("no answer", snmp.lastError);
        }

        [Fact]
        public void GetAnsweredWithABadPacketGivesNull()
        {
            // Port 0 lets the OS pick a free loopback port for the fake agent.
            using var agent = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
            var port = ((System.Net.IPEndPoint)agent.Client.LocalEndPoint).Port;
            System.Threading.Tasks.Task.Run(() =>
            {
                var from = new System.Net.IPEndPoint(0, 0);
                agent.Receive(ref from);
                // Answers the single request with a short packet that Get must refuse.
                agent.Send(new byte[] { 0x30, 0x03, 0x02, 0x01, 0x01 }, 5, from);
            });
            using var snmp = new SOLNOTECSnmp { timeoutMs = 1000, retries = 0 };

            Assert.Null(snmp.Get("127.0.0.1", "public", Oids, SOLNOTECSnmpVersion.V2c, port));
            Assert.Contains("response", snmp.lastError);
        }

        [Theory]
        [InlineData("1", "1.3.6.1.4.1.8072.9999.9999.7", "127.0.0.1")]
        [InlineData("2c", "1.3.6.1.4.1.8072.9999.9999.8", "")]
        public void TrapsReachTheListenerUntilItIsDisposed(string version, string trapOid, string agentAddress)
        {
            // A fixed port outside the agents' 16161–16169 range.
            const int port = 16170;
            var traps = new System.Collections.Concurrent.ConcurrentQueue<SOLNOTECSnmpTrap>();
            var listener = new SOLNOTECSnmpTrapListener(port) { onTrap = traps.Enqueue };
            Assert.True(listener.Start());
            // A second listener on a port already in use fails Start instead of sharing it.
            using (var other = new SOLNOTECSnmpTrapListener(port))
                Assert.False(other.Start());

            // The empty and cut-short datagrams come first and must be dropped, so only the real
            // trap is counted.
            using (var udp = new System.Net.Sockets.UdpClient())
                foreach (var junk in new[] { new byte[0], new byte[] { 0x30, 0x05, 0x02 } })
                    udp.Send(junk, junk.Length, "127.0.0.1", port);
            Trap(version, port);
            Assert.True(WaitFor(() => traps.Count == 1));
            traps.TryPeek(out var trap);
            Assert.Equal("127.0.0.1", trap.Address);
            // A v1 trap carries the agent address given to snmptrap; a v2c trap has none, so it
            // stays empty.
            Assert.Equal(agentAddress, trap.AgentAddress);
            Assert.Equal(trapOid, trap.TrapOid);

            listener.Dispose();
            Assert.False(listener.IsRunning);
            Trap(version, port);
            System.Threading.Thread.Sleep(500);
            // After Dispose the listener stops taking traps, so the count stays at one.
            Assert.Single(traps);
        }
    }
}
