/*
 * The example host: does the control system's part for the SNMP UPS driver. It creates the driver
 * with stand-in args and resources, applies the address step with the addresses from its command
 * line, prints each paired sensor and every change until Ctrl+C or end of input, and disposes the
 * driver on exit. --debug turns the driver's debugging on.
 *   dotnet run --project example -- [--debug] host[:port][,host[:port]...] [community]
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.SnmpUps.Platform;

var debug = args.Contains("--debug");
var rest = args.Where(a => a != "--debug").ToArray();
if (rest.Length == 0)
{
    Console.Error.WriteLine("usage: SnmpUpsHost [--debug] host[:port][,host[:port]...] [community]");
    return 2;
}

var factory = new DeviceFactory
{
    onAdded = d => Console.WriteLine($"paired:  {d}"),
    onChanged = d => Console.WriteLine($"changed: {d}"),
};
var resources = new DriverImplementationResources { Logger = new DriverLogger(), SystemMonitor = new SystemMonitor(), DeviceFactory = factory };
using var driver = new Platform(new DriverControllerCreationArgs { Id = "ups" }, resources) { isTesting = debug };

var values = new Dictionary<string, DriverEntityValue?> { [Strings.configIPAddresses] = new DriverEntityValue(rest[0]) };
if (rest.Length > 1)
    values[Strings.configPublicCommunity] = new DriverEntityValue(rest[1]);
var errors = driver.ConfigurationController.ApplyValues(DataDrivenConfigurationController.ApplyConfigurationAction.InitialLoad, Strings.stepIPAddress, values);
foreach (var error in errors?.Errors ?? new Dictionary<string, string>())
    Console.Error.WriteLine($"{error.Key}: {error.Value}");

Console.WriteLine("watching; Ctrl+C or end of input stops");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
stop.Wait();
Console.WriteLine("disposing");
return 0;
