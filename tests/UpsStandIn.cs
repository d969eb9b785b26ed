// Starts the UPS stand-in (stubs/ups/ups.sh) for the tests and drives it with the net-snmp tools.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// The "ups" collection gets one instance: the constructor starts every agent before the
    /// collection's tests and Dispose stops them afterwards.
    /// </summary>
    public sealed class UpsStandIn : IDisposable
    {
        /// <summary>
        /// One loopback address per agent, each on its own port; nothing listens on ClosedPort.
        /// </summary>
        public const string Standard = "127.0.0.1", Vendor = "127.0.0.2", Bare = "127.0.0.3";
        public const int StandardPort = 16161, VendorPort = 16162, BarePort = 16163, ClosedPort = 16169;

        public UpsStandIn() => Script("start");

        public void Dispose() => Script("stop");

        /// <summary>The token that the hidden-string stand-in gives for an id.</summary>
        public static string Oid(int id) => "1.3.6.1.4.1.8072.9999.9999." + (-(long)id);

        /// <summary>
        /// For example, Script("stop", "standard") runs bash &lt;root&gt;/stubs/ups/ups.sh stop
        /// standard.
        /// </summary>
        public static void Script(params string[] args) => Run("bash", new[] { Path.Combine(Root, "stubs", "ups", "ups.sh") }.Concat(args).ToArray());

        public static void Set(string host, int port, params (int id, string type, string value)[] values)
        {
            // Writes with the private community over v2c. Each tuple becomes an OID, type and
            // value, so (-45250378, "i", "30") becomes 1.3.6.1.4.1.8072.9999.9999.45250378 i 30.
            var args = new List<string> { "-v2c", "-c", "private", $"{host}:{port}" };
            foreach (var v in values)
                args.AddRange(new[] { Oid(v.id), v.type, v.value });
            Run("snmpset", args.ToArray());
        }

        /// <summary>
        /// For v1, snmptrap takes the enterprise OID, agent address, generic trap 6, specific trap
        /// 1 and uptime; for v2c it takes the uptime and then the trap OID. The empty uptime lets
        /// the tool fill in its own.
        /// </summary>
        public static void Trap(string version, int port) =>
            Run("snmptrap", version == "1"
                ? new[] { "-v1", "-c", "public", $"127.0.0.1:{port}", "1.3.6.1.4.1.8072.9999.9999.7", "127.0.0.1", "6", "1", "" }
                : new[] { "-v2c", "-c", "public", $"127.0.0.1:{port}", "", "1.3.6.1.4.1.8072.9999.9999.8" });

        /// <summary>
        /// Polls every 50 ms until the condition holds or ms have passed, then checks once more, so
        /// a condition met right at the deadline still counts.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int ms = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < ms)
                Thread.Sleep(50);
            return condition();
        }

        static string Root
        {
            get
            {
                // Walks up from the test output folder to the first folder that holds
                // stubs/ups/ups.sh. If none does, Parent becomes null and the loop throws.
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "stubs", "ups", "ups.sh")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        static void Run(string file, params string[] args)
        {
            var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
            info.Environment["MIBS"] = "";
            foreach (var a in args)
                info.ArgumentList.Add(a);
            using var p = Process.Start(info);
            p.WaitForExit();
            // Any nonzero exit fails the calling test, with the tool's stderr as the message.
            Assert.True(p.ExitCode == 0, $"{file} failed: {p.StandardError.ReadToEnd()}");
        }
    }

    /// <summary>
    /// Ties the collection name "ups" to the UpsStandIn fixture.
    /// </summary>
    [CollectionDefinition("ups")]
    public class UpsCollection : ICollectionFixture<UpsStandIn> { }
}
