/*
 * Stand-in for the control system's driver SDK (Crestron.DeviceDrivers.SDK and .SDK.EntityModel),
 * which no registry serves: the resources the host hands a driver, and the data-driven
 * configuration through which the host shows a driver's configuration steps and applies values.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverImplementationResources
    {
        public DriverLogger Logger { get; set; }
        public SystemMonitor SystemMonitor { get; set; }
        public DeviceFactory DeviceFactory { get; set; }
    }

    /// <summary>
    /// The host's log. Each entry goes to standard error.
    /// </summary>
    public class DriverLogger
    {
        public virtual void Error(string message) => Console.Error.WriteLine(message);
    }

    /// <summary>
    /// The host's system monitor, handed on to a driver's extensions.
    /// </summary>
    public class SystemMonitor
    {
    }

    /// <summary>
    /// The host's device list: a driver adds each device it exposes and reports its changes; the
    /// host listens through onAdded and onChanged.
    /// </summary>
    public class DeviceFactory
    {
        public Action<object> onAdded;
        public Action<object> onChanged;

        public void Add(object device) => onAdded?.Invoke(device);

        public void Update(object device) => onChanged?.Invoke(device);
    }

    /// <summary>
    /// A configuration controller that hands applied values to a driver's delegate.
    /// </summary>
    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> dApply;

        /// <summary>
        /// The last two delegates (validation and step change) are not used by this stand-in.
        /// </summary>
        public DelegateDataDrivenConfigurationController(ConfigurationArgs args,
            Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply,
            Func<string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> validate,
            Action<string> stepChanged)
            : base(args)
        {
            dApply = apply;
        }

        public override ConfigurationItemErrors ApplyValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
            => dApply(action, stepId, values);
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>
    /// The host's side of a driver's configuration: it reads Definition to show the steps and
    /// items, and applies the entered values through ApplyValues.
    /// </summary>
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            InitialLoad,
            Apply,
        }

        protected DataDrivenConfigurationController(ConfigurationArgs args) { Definition = args.Definition; }

        public ConfigurationDefinition Definition { get; }

        public abstract ConfigurationItemErrors ApplyValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    public class ConfigurationArgs
    {
        public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();
    }

    public class ConfigurationDefinition
    {
        public List<ConfigurationStep> Steps { get; } = new List<ConfigurationStep>();
        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
    }

    public class ConfigurationStep
    {
        public string Id { get; set; }
        public string LearnMoreUrl { get; set; }
    }

    /// <summary>
    /// One configuration prompt. Value is what the prompt shows and, once applied, holds.
    /// </summary>
    public class ConfigurationItem
    {
        public string Id { get; set; }
        public string StepId { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        public object DefaultValue { get; set; }
        public DriverEntityValue? Value { get; set; }
        public long Minimum { get; set; }
        public long Maximum { get; set; }
        public bool IsRequired { get; set; }
        public bool IsReadOnly { get; set; }
    }

    /// <summary>
    /// The errors of an applied step, by item id; the driver returns null when there are none.
    /// </summary>
    public class ConfigurationItemErrors
    {
        public Dictionary<string, string> Errors { get; } = new Dictionary<string, string>();
    }
}
