/*
 * Runs one SNMP UPS monitor per configured address and turns each monitor's on-battery and
 * low-battery sensors into paired binary sensors. ApplyConfigurationItems parses the address list
 * and reconciles it against a shared dictionary of per-address state. It then adds entries for new
 * addresses and links each active entry on a thread-pool thread. Monitors report back through
 * onAdd, which pairs a sensor once, and onUpdate, which forwards later changes. The dictionary is
 * locked on itself, each entry's link work on its objSync and pairing on objLockSync, and
 * dIsDisposed is checked at each point so late callbacks stop after Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.SnmpUps.Platform
{
    /// <summary>
    /// SOLNOTEC SDK UPS SNMP device controller.
    /// </summary>
    public class Platform : SOLNOTEC.SDK.Platform.CPLLCSDKPlatform
    {
        /// <summary>
        /// Stays null until the first applied configuration, and initiateConnection does nothing
        /// while it is null.
        /// </summary>
        private volatile string dPublicCommunity;
        private volatile bool dIsDisposed;
        /// <summary>
        /// Keyed by the address text as entered. Entries are never removed, only marked inactive,
        /// so an address that is entered again reuses its old entry.
        /// </summary>
        private readonly Dictionary<string, platformIPAndState> dPlatformIPAndStates = new Dictionary<string, platformIPAndState>();
        private readonly object objLockSync = new object();
        /// <summary>
        /// Seconds between polls, copied to each monitor when it is linked.
        /// </summary>
        private volatile int pollingRate = 30;
        private volatile int lowRuntimeMinutes = 5;

        /// <summary>
        /// Instance constructor.
        /// </summary>
        public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base(args, resources, BaseDevice, Strings.Domain, Strings.DriverName)
        {
            try
            {
                initialize();
            }
            catch (Exception ex)
            {
                onException("ctor", ex);
            }
        }

        /// <summary>
        /// A static field, so it is initialized before any instance and is ready when the
        /// constructor passes it to the base class. Its URL is also added to the address
        /// configuration step.
        /// </summary>
        private static SOLNOTEC.BaseClass.SOLNOTECBaseDevice BaseDevice = new SOLNOTEC.BaseClass.SOLNOTECBaseDevice()
        {
            Name = "SNMP UPS",
            URL = "http://www.driver-vendor.example/UPS/SNMP",
        };

        /// <summary>
        /// Dispose
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke($"{GetType().Name}:{nameof(Dispose)}");

            // Set before the monitors are disposed, so that concurrent initiateConnection and
            // onNewSensor calls see it and return.
            dIsDisposed = true;

            // Works on a snapshot, so monitors are disposed outside the dictionary lock. This
            // includes inactive entries whose monitor was already disposed.
            foreach (var ies in getIpAddresses())
                ies.UpsDevice.Dispose();

            base.Dispose();
        }

        // Get snapshot list.
        private List<platformIPAndState> getIpAddresses()
        {
            // Copies the values under the lock, so callers can iterate while other threads add
            // entries.
            lock (dPlatformIPAndStates)
                return dPlatformIPAndStates.Values.ToList();
        }

        /// <summary>
        /// Deal with a possible change to debugging flag.
        /// </summary>
        protected override void handleDebug()
        {
            onConsole?.Invoke(nameof(handleDebug));

            base.handleDebug();

            try
            {
                // Pushes the possibly changed console callback to every monitor, active or not.
                foreach (var ies in getIpAddresses())
                    ies.UpsDevice.setConsole(onConsole);
            }
            catch (Exception ex)
            {
                onException(nameof(handleDebug), ex);
            }
        }

        private void initialize()
        {
            onConsole?.Invoke($"[enter] {GetType().Name}:{nameof(initialize)}");

            // ConsoleIO
            ConfigurationBuilder = new CPLLCIO(Id, Logger);

            // Callback options
            if (isTesting)
                ConfigurationBuilder.onConsole = toConsole;
            ConfigurationBuilder.onException = onException;

            // Configuration setup, one step for the IP addresses
            ConfigurationBuilder.addStep(Strings.stepIPAddress);
            ConfigurationBuilder.addLM(BaseDevice.URL);
            // The address text is later split by parseIPString.
            ConfigurationBuilder.addString(Strings.configIPAddresses, Strings.propIPAddresses, Strings.descIPAddresses, string.Empty, true, false);
            // A blank community entered here is replaced by UpsMib.DefaultPublicCommunity when it
            // is applied.
            ConfigurationBuilder.addString(Strings.configPublicCommunity, Strings.propPublicCommunity, Strings.descPublicCommunity, UpsMib.DefaultPublicCommunity, false, false);
            ConfigurationBuilder.addNumber(Strings.configLowRuntimeMinutes, Strings.propLowRuntimeMinutes, Strings.descLowRuntimeMinutes, 5, 0, 120, false, false);
            ConfigurationBuilder.addPollingSeconds(30, 30, 3600, Strings.pollingPropertiesDesc, null);  // go no slower than one hour

            // Determine the proper CPLLCIO action for the driver edit prompts
            CPLLCIO.fillIn(ConfigurationBuilder.Args.Definition.Items);

            // Apply callbacks from this controller go to ApplyConfigurationItems below.
            ConfigurationController = new DelegateDataDrivenConfigurationController(ConfigurationBuilder.Args, ApplyConfigurationItems, null, null);

            ConfigurationBuilder.ConfigurationController = ConfigurationController;
        }

        /// <summary>
        /// Apply the configuration values and set up the UPS connections.
        /// </summary>
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"[enter] {Strings.Domain}:{nameof(ApplyConfigurationItems)}({action})({stepId})");

            try
            {
                // The model-selection step has nothing for this driver to apply, so it returns
                // with no errors.
                if (stepId == Support.Strings.SelectModel)
                    return null;

                base.ApplyConfigurationItems(action, stepId, values);

                // Connections are rebuilt only on the initial load or when the address step is
                // applied, and only while no paired devices exist. Otherwise only the base class
                // handles the values.
                if ((action == DataDrivenConfigurationController.ApplyConfigurationAction.InitialLoad || (action == DataDrivenConfigurationController.ApplyConfigurationAction.Apply && stepId == Strings.stepIPAddress)) && PairedDevices.Count == 0)
                {
                    // Clean and store config entity values
                    var propPublicCommunity = ConfigurationBuilder.getString(Strings.configPublicCommunity)?.Trim() ?? string.Empty;
                    // Missing address text becomes an empty list, which deactivates every existing
                    // entry.
                    var loopIPs = parseIPString(ConfigurationBuilder.getString(Strings.configIPAddresses) ?? string.Empty);
                    pollingRate = ConfigurationBuilder.getPollingSeconds();
                    lowRuntimeMinutes = (int)ConfigurationBuilder.getLong(Strings.configLowRuntimeMinutes);

                    // Set
                    dPublicCommunity = propPublicCommunity == string.Empty ? UpsMib.DefaultPublicCommunity : propPublicCommunity;
                    // Must run before makeNewConnection. It reactivates or deactivates existing
                    // entries, and makeNewConnection skips any address already in the dictionary.
                    manageExistingConnections(loopIPs);
                    foreach (var loopIP in loopIPs)
                        makeNewConnection(loopIP.Key, loopIP.Value);

                    // Done
                    onEnd();

                    // Request early results
                    foreach (var ies in getIpAddresses().Where(x => x.isActive))
                    {
                        // The threshold is set on each active monitor before it is linked.
                        ies.UpsDevice.lowRuntimeMinutes = lowRuntimeMinutes;
                        // Linking runs on the thread pool, so this call returns without waiting
                        // for SNMP. Each iteration captures its own ies.
                        System.Threading.ThreadPool.QueueUserWorkItem(s => initiateConnection(ies));
                    }
                }
            }
            catch (Exception ex)
            {
                onException(nameof(ApplyConfigurationItems), ex);
            }

            return handleApplyConfigurationItemsReturn();
        }


        /// <summary>
        /// For each known entry: if it is still listed, it takes the new port and is reactivated.
        /// If it is no longer listed, it is deactivated and its monitor disposed.
        /// </summary>
        private void manageExistingConnections(List<KeyValuePair<string, int>> ipList)
        {
            onConsole?.Invoke($"{Strings.Domain}:{nameof(manageExistingConnections)}({ipList.Count})");

            foreach (var ies in getIpAddresses())
            {
                if (ipList.Any(x => x.Key == ies.ip))
                {
                    var port = ipList.First(x => x.Key == ies.ip).Value;
                    // Clearing linkedSettings when the port changes or the entry was inactive forces
                    // initiateConnection to relink. An unchanged entry with the same community and
                    // rate is skipped.
                    var relink = port != ies.port || !ies.isActive;
                    ies.port = port;
                    ies.isActive = true;
                    if (relink)
                        ies.linkedSettings = null;
                    continue;
                }

                // Entries that are already inactive were disposed earlier and are left alone.
                if (!ies.isActive)
                    continue;

                // Held so that deactivation cannot interleave with an initiateConnection call in
                // progress on the same entry.
                lock (ies.objSync)
                {
                    ies.isActive = false;
                    ies.linkedSettings = null;
                    ies.UpsDevice.Dispose();
                }
            }
        }

        /// <summary>
        /// Example: "hostA:1161, hostB;;hostC:x" yields (hostA,1161), (hostB,0) and (hostC,0),
        /// where 0 means no port was given. A repeated address yields two pairs; callers use the
        /// first one's port.
        /// </summary>
        private static List<KeyValuePair<string, int>> parseIPString(string text)
        {
            var ipList = new List<KeyValuePair<string, int>>();

            foreach (var s in text.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var ip = s.Trim().Split(':');
                var ipAddress = ip[0].Trim();
                var port = 0;
                if (ipAddress == string.Empty)
                    continue;
                // A non-numeric port leaves 0, and text after a second colon is ignored.
                if (ip.Length > 1 && !int.TryParse(ip[1], out port))
                    port = 0;
                ipList.Add(new KeyValuePair<string, int>(ipAddress, port));
            }

            return ipList;
        }

        /// <summary>
        /// Adds an entry only for an address not yet in the dictionary. The monitor is not linked
        /// here; that happens in initiateConnection.
        /// </summary>
        private void makeNewConnection(string ipAddress, int port)
        {
            onConsole?.Invoke($"{Strings.Domain}:{nameof(makeNewConnection)}({ipAddress}:{port})");

            try
            {
                lock (dPlatformIPAndStates)
                {
                    if (dPlatformIPAndStates.ContainsKey(ipAddress))
                        return;
                }

                var newIes = new platformIPAndState()
                {
                    ip = ipAddress,
                    port = port,
                    UpsDevice = new SOLNOTEC.Devices.SOLNOTECUpsMib()
                };

                newIes.UpsDevice.onException = onException;
                newIes.UpsDevice.onError = onError;
                newIes.UpsDevice.onInvalidIP = () => onError($"{Strings.Domain}: invalid IP address {ipAddress}");
                // onAdd carries the entry so the sensor can be matched against that monitor's
                // OnBattery. onUpdate only forwards the device.
                newIes.UpsDevice.onAdd = device => onNewSensor(newIes, device);
                newIes.UpsDevice.onUpdate = device => onSensorUpdate(device);
                newIes.UpsDevice.setConsole(onConsole);

                // Published only after all callbacks are wired, so snapshots never see a
                // half-built entry.
                lock (dPlatformIPAndStates)
                    dPlatformIPAndStates[ipAddress] = newIes;
            }
            catch (Exception ex)
            {
                onException(nameof(makeNewConnection), ex);
            }
        }

        /// <summary>
        /// Links one entry's monitor with the current community and polling rate, and skips the
        /// link when neither has changed since the last link.
        /// </summary>
        private void initiateConnection(platformIPAndState ies)
        {
            onConsole?.Invoke($"{Strings.Domain}:{nameof(initiateConnection)}({ies.ip})");

            try
            {
                lock (ies.objSync)
                {
                    var polledCommunity = dPublicCommunity;
                    if (dIsDisposed || polledCommunity == null || !ies.isActive)
                        return;

                    // linkedSettings holds this community@rate text. For example,
                    // community "abc" with 30-second polling gives "abc@30"; a match means the
                    // entry is already linked with these settings.
                    var settings = $"{polledCommunity}@{pollingRate}";
                    if (settings == ies.linkedSettings)
                        return;

                    ies.linkedSettings = settings;
                    ies.UpsDevice.pollingSeconds = pollingRate;
                    // A port of 0 falls back to 161, the standard SNMP port, while Link itself
                    // receives the raw port.
                    ies.UpsDevice.SnmpPort = ies.port > 0 ? ies.port : 161;
                    ies.UpsDevice.Link(ies.ip, polledCommunity, ies.port);
                    // If Dispose ran while Link was in progress, the newly linked monitor is
                    // disposed here so it does not keep polling.
                    if (dIsDisposed)
                        ies.UpsDevice.Dispose();
                }
            }
            catch (Exception ex)
            {
                onException(nameof(initiateConnection), ex);
            }
        }

        /// <summary>
        /// Reached through onAdd. It creates at most one paired binary sensor per monitor sensor,
        /// under objLockSync, so concurrent monitors never pair at the same time.
        /// </summary>
        private void onNewSensor(platformIPAndState ies, SOLNOTEC.BaseClass.SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"{Strings.Domain}:{nameof(onNewSensor)}({ies.ip})[{device?.ID}]");

            try
            {
                if (!(device is SOLNOTEC.Devices.UpsMibSensor sensor))
                    return;

                lock (objLockSync)
                {
                    if (dIsDisposed)
                        return;

                    // When filterPairedDevice accepts the sensor, its new state is forwarded
                    // instead of pairing it again.
                    if (filterPairedDevice(sensor))
                    {
                        onUpdate(sensor);
                        return;
                    }

                    // Identity, not equality, decides the role. The monitor's own OnBattery
                    // instance gets on-battery keys and names; any other sensor gets low-battery
                    // ones.
                    var pairedSensor = object.ReferenceEquals(sensor, ies.UpsDevice.OnBattery)
                        ? new CPLLCSDKPairedBinarySensor(this, sensor, isTesting, Strings.onBatteryPairedKeySubstring, Support.Strings.onBatteryPairedNameDesc)
                        : new CPLLCSDKPairedBinarySensor(this, sensor, isTesting, Strings.lowBatteryPairedKeySubstring, Support.Strings.lowBatteryPairedNameDesc);

                    establishPairedDevice(pairedSensor, sensor, pairedSensor.UxCategory);
                    onEnd();
                }
            }
            catch (Exception ex)
            {
                onException(nameof(onNewSensor), ex);
            }
        }

        /// <summary>
        /// Reached through onUpdate for later changes. Null devices and calls after Dispose are
        /// dropped.
        /// </summary>
        private void onSensorUpdate(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"{Strings.Domain}:{nameof(onSensorUpdate)}[{device?.ID}]");

            if (dIsDisposed || device == null)
                return;

            try
            {
                onUpdate(device);
            }
            catch (Exception ex)
            {
                onException(nameof(onSensorUpdate), ex);
            }
        }

        /// <summary>
        /// Per-address state shared between configuration threads and thread-pool link work.
        /// isActive marks whether the address is still configured, and linkedSettings holds the last
        /// linked community@rate text, with null meaning a relink is needed.
        /// </summary>
        private sealed class platformIPAndState
        {
            public string ip;
            public volatile int port;
            public SOLNOTEC.Devices.SOLNOTECUpsMib UpsDevice;
            public volatile string linkedSettings;
            public volatile bool isActive = true;
            public readonly object objSync = new object();
        }
    }
}
