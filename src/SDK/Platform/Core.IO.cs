/*
 * Builds a driver's configuration definition (steps and their items) for the host, and reads the
 * values that the host applied to it, falling back to each item's default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCIO
    {
        public const string cPollingSeconds = "pollingSeconds";

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private string dStepId;

        /// <summary>
        /// The driver's id and the host's logger are not used by this builder.
        /// </summary>
        public CPLLCIO(string id, DriverLogger logger)
        {
        }

        public ConfigurationArgs Args { get; } = new ConfigurationArgs();

        public DataDrivenConfigurationController ConfigurationController { get; set; }

        /// <summary>
        /// Starts a step; the items added after it belong to it.
        /// </summary>
        public void addStep(string stepId)
        {
            dStepId = stepId;
            Args.Definition.Steps.Add(new ConfigurationStep { Id = stepId });
        }

        /// <summary>
        /// The learn-more link of the current step.
        /// </summary>
        public void addLM(string url) => Args.Definition.Steps.Last().LearnMoreUrl = url;

        public void addString(string id, string label, string description, string defaultValue, bool required, bool readOnly)
            => add(id, label, description, defaultValue, 0, 0, required, readOnly, null);

        public void addNumber(string id, string label, string description, long defaultValue, long minimum, long maximum, bool required, bool readOnly)
            => add(id, label, description, defaultValue, minimum, maximum, required, readOnly, null);

        /// <summary>
        /// The polling interval in seconds, in the given step or else the current one.
        /// </summary>
        public void addPollingSeconds(long defaultValue, long minimum, long maximum, string description, string stepId)
            => add(cPollingSeconds, cPollingSeconds, description, defaultValue, minimum, maximum, false, false, stepId);

        /// <summary>
        /// Fills each prompt that holds no value with its item's default.
        /// </summary>
        public static void fillIn(List<ConfigurationItem> items)
        {
            foreach (var item in items.Where(x => x.Value == null && x.DefaultValue != null))
                item.Value = new DriverEntityValue(item.DefaultValue);
        }

        public string getString(string id) => value(id)?.ToString();

        public long getLong(string id)
        {
            try
            {
                return Convert.ToInt64(value(id) ?? 0);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                onException?.Invoke(nameof(getLong), ex);
                return Convert.ToInt64(item(id)?.DefaultValue ?? 0);
            }
        }

        public int getPollingSeconds() => (int)getLong(cPollingSeconds);

        private void add(string id, string label, string description, object defaultValue, long minimum, long maximum, bool required, bool readOnly, string stepId)
        {
            onConsole?.Invoke($"{nameof(CPLLCIO)}: {id}");
            Args.Definition.Items.Add(new ConfigurationItem
            {
                Id = id,
                StepId = stepId ?? dStepId,
                Label = label,
                Description = description,
                DefaultValue = defaultValue,
                Minimum = minimum,
                Maximum = maximum,
                IsRequired = required,
                IsReadOnly = readOnly,
            });
        }

        private ConfigurationItem item(string id) => Args.Definition.Items.FirstOrDefault(x => x.Id == id);

        private object value(string id)
        {
            var kItem = item(id);
            return kItem?.Value?.Value ?? kItem?.DefaultValue;
        }
    }
}
