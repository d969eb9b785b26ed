/*
 * Base of the extensions that a driver exposes to the host. It holds the extension's id, its
 * licence, enabled and debugging state, and its polling: onUpdate runs on a timer that is shared by
 * all the extensions of one pollingScope, and only while an extension is licensed and enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Send a string of diagnostics output.
    /// </summary>
    public delegate void sendString(string message);

    /// <summary>
    /// Send an exception with its context.
    /// </summary>
    public delegate void sendException(string area, Exception ex);

    public class CPLLCSDKExtensionSettings
    {
        public bool isExtension = true;
        public bool isTesting;
    }

    public abstract class CPLLCSDKExtensionBase : ICPLLCOwner, IDisposable
    {
        public Action<string> onConsole;
        public volatile bool isLicensed;
        public volatile bool isEnabled;
        public volatile bool isTesting;

        /// <summary>
        /// One timer for each polling scope, with the extensions that poll on it.
        /// </summary>
        private static readonly Dictionary<object, pollingGroup> dPollingGroups = new Dictionary<object, pollingGroup>();
        private object dPollingKey;

        /// <summary>
        /// The host's system monitor and device factory are not used by this base.
        /// </summary>
        protected CPLLCSDKExtensionBase(SystemMonitor systemMonitor, DeviceFactory deviceFactory, string id)
        {
            ControllerId = id;
        }

        public string ControllerId { get; }

        public CPLLCSDKExtensionSettings Settings { get; } = new CPLLCSDKExtensionSettings();

        /// <summary>
        /// The extensions with the same scope share one polling timer.
        /// </summary>
        public virtual object pollingScope => this;

        public virtual void onException(string area, Exception ex)
        {
            onConsole?.Invoke($"{ControllerId}:{area}: {ex}");
        }

        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return null;
        }

        protected virtual void onIsLicensed()
        {
        }

        protected virtual void onLicenseExpired()
        {
        }

        /// <summary>
        /// Called on the polling timer.
        /// </summary>
        protected virtual void onUpdate()
        {
        }

        /// <summary>
        /// Joins the timer of this extension's polling scope; the first to join sets its interval.
        /// </summary>
        protected void startPolling(int milliseconds)
        {
            stopPolling();
            object kKey = pollingScope ?? this;
            lock (dPollingGroups)
            {
                if (!dPollingGroups.TryGetValue(kKey, out pollingGroup kGroup))
                    dPollingGroups[kKey] = kGroup = new pollingGroup(kKey, milliseconds);
                kGroup.Members.Add(this);
                dPollingKey = kKey;
            }
        }

        public void stopPolling()
        {
            lock (dPollingGroups)
            {
                if (dPollingKey == null || !dPollingGroups.TryGetValue(dPollingKey, out pollingGroup kGroup))
                    return;
                kGroup.Members.Remove(this);
                if (kGroup.Members.Count == 0)
                {
                    kGroup.Timer.Dispose();
                    dPollingGroups.Remove(dPollingKey);
                }
                dPollingKey = null;
            }
        }

        public virtual void Dispose()
        {
            stopPolling();
        }

        private sealed class pollingGroup
        {
            public readonly List<CPLLCSDKExtensionBase> Members = new List<CPLLCSDKExtensionBase>();
            public readonly Timer Timer;

            public pollingGroup(object key, int milliseconds)
            {
                Timer = new Timer(s => tick(key), null, milliseconds, milliseconds);
            }

            private static void tick(object key)
            {
                List<CPLLCSDKExtensionBase> kMembers;
                lock (dPollingGroups)
                {
                    if (!dPollingGroups.TryGetValue(key, out pollingGroup kGroup))
                        return;
                    kMembers = kGroup.Members.ToList();
                }
                foreach (CPLLCSDKExtensionBase kMember in kMembers.Where(m => m.isLicensed && m.isEnabled))
                {
                    try
                    {
                        kMember.onUpdate();
                    }
                    catch (Exception ex)
                    {
                        kMember.onException(nameof(onUpdate), ex);
                    }
                }
            }
        }
    }
}
