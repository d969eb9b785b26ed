/*
 * Base of a driver that the host creates. It takes the host's args and resources, builds the
 * driver's configuration through CPLLCIO, stores the values the host applies, and pairs devices of
 * its own with the extensions it exposes to the host through the host's device factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;

namespace SOLNOTEC.SDK.Platform
{
    public abstract class CPLLCSDKPlatform : IDisposable
    {
        public Action<string> onConsole;

        private readonly string dDomain;
        private volatile bool dIsTesting;

        protected CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, BaseClass.SOLNOTECBaseDevice baseDevice, string domain, string driverName)
        {
            Id = args.Id;
            Logger = resources.Logger;
            SystemMonitor = resources.SystemMonitor;
            deviceFactory = resources.DeviceFactory;
            dDomain = domain;
        }

        public string Id { get; }
        public DriverLogger Logger { get; }
        public SystemMonitor SystemMonitor { get; }
        public DeviceFactory deviceFactory { get; }

        public CPLLCIO ConfigurationBuilder { get; protected set; }

        /// <summary>
        /// Through this the host reads the configuration definition and applies values.
        /// </summary>
        public DataDrivenConfigurationController ConfigurationController { get; protected set; }

        /// <summary>
        /// The extensions paired with this platform's devices, by device ID.
        /// </summary>
        public Dictionary<string, CPLLCSDKPlatformExtension> PairedDevices { get; } = new Dictionary<string, CPLLCSDKPlatformExtension>();

        /// <summary>
        /// Debugging: console output goes to the control system's console while set.
        /// </summary>
        public bool isTesting
        {
            get { return dIsTesting; }
            set
            {
                dIsTesting = value;
                handleDebug();
            }
        }

        protected virtual void handleDebug()
        {
            onConsole = isTesting ? toConsole : (Action<string>)null;
            if (ConfigurationBuilder != null)
                ConfigurationBuilder.onConsole = onConsole;
            foreach (var paired in pairedSnapshot())
                paired.onDebuggingStateChange(isTesting);
        }

        protected void toConsole(string message) => CrestronConsole.PrintLine($"{dDomain}[{Id}]: {message}");

        public virtual void onException(string area, Exception ex) => Logger?.Error($"{dDomain}[{Id}]:{area}: {ex}");

        public virtual void onError(string message) => Logger?.Error($"{dDomain}[{Id}]: {message}");

        /// <summary>
        /// Stores the applied values into the configuration builder.
        /// </summary>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            foreach (var value in values ?? new Dictionary<string, DriverEntityValue?>())
            {
                var item = ConfigurationBuilder.Args.Definition.Items.FirstOrDefault(x => x.Id == value.Key);
                if (item != null)
                    item.Value = value.Value;
            }
            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// An error for each required item left empty; null when there is none.
        /// </summary>
        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            var errors = new ConfigurationItemErrors();
            foreach (var item in ConfigurationBuilder.Args.Definition.Items.Where(x => x.IsRequired && string.IsNullOrWhiteSpace(x.Value?.Value?.ToString())))
                errors.Errors[item.Id] = $"{item.Label} is required";
            return errors.Errors.Count == 0 ? null : errors;
        }

        /// <summary>
        /// Whether the device is already paired.
        /// </summary>
        protected bool filterPairedDevice(BaseClass.SOLNOTECBaseDevice device)
        {
            lock (PairedDevices)
                return PairedDevices.ContainsKey(device.ID);
        }

        /// <summary>
        /// Pairs the device with the extension and hands the extension to the host.
        /// </summary>
        protected void establishPairedDevice(CPLLCSDKPlatformExtension paired, BaseClass.SOLNOTECBaseDevice device, Definitions.DeviceUxCategory category)
        {
            paired.UxCategory = category;
            lock (PairedDevices)
                PairedDevices[device.ID] = paired;
            deviceFactory?.Add(paired);
        }

        /// <summary>
        /// The extension paired with the device takes its new state, and the host is told.
        /// </summary>
        protected void onUpdate(BaseClass.SOLNOTECBaseDevice device)
        {
            CPLLCSDKPlatformExtension paired;
            lock (PairedDevices)
                if (!PairedDevices.TryGetValue(device.ID, out paired))
                    return;
            paired.updateDevice(device);
            deviceFactory?.Update(paired);
        }

        /// <summary>
        /// The end of a batch of configuration or pairing work.
        /// </summary>
        protected void onEnd() => onConsole?.Invoke($"{dDomain}: {nameof(onEnd)} ({PairedDevices.Count} paired)");

        public virtual void Dispose()
        {
            foreach (var paired in pairedSnapshot())
            {
                paired.onPlatformDisconnect();
                paired.Dispose();
            }
        }

        private List<CPLLCSDKPlatformExtension> pairedSnapshot()
        {
            lock (PairedDevices)
                return PairedDevices.Values.ToList();
        }
    }
}
