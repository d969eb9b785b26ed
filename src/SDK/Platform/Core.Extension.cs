/*
 * Base for extensions hosted by a CPLLCSDKPlatform. It takes the owner's system monitor and device
 * factory, raises console text and exceptions as events the owner can subscribe to, and scopes
 * polling to the owner. Dispose runs once, stopping polling and the optional disposeWrapper before
 * base cleanup. License changes switch between onIsLicensed and onLicenseExpired.
 */
using System;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPlatformExtension : CPLLCSDKExtensionBase, SOLNOTEC.SDK.Platform.Interfaces.IPlatformDevice, SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension, IDisposable
    {
        #region Virtual method events
        /// <summary>
        /// Send a string of diagnostics output.
        /// </summary>
        public event sendString onExtensionConsole;

        /// <summary>
        /// Send an exception with its context.
        /// </summary>
        public event sendException onExtensionException;
        #endregion

        protected internal Func<bool, SOLNOTEC.SDK.Platform.Interfaces.IPlatformExtension> remake;
        protected Action disposeWrapper;
        private int dIsDisposing;

        /// <summary>
        /// Constructor.
        /// </summary>
        protected CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id) :
            base(owner.SystemMonitor, owner.deviceFactory, id)
        {
            try
            {
                dSdkPlatform = owner;

                // Console output from the base class goes out through onExtensionConsole.
                onConsole = toExtensionConsole;
                Settings.isExtension = false;
                isLicensed = true;
                isEnabled = true;
            }
            catch (Exception ex)
            {
                onException("ctor", ex);
            }
        }

        // ##################
        // #                #
        // #    P_TO_E      #
        // #                #
        // ##################
        #region Platform to Extension
        

        private CPLLCSDKPlatform dSdkPlatform;
        internal CPLLCSDKPlatform SdkPlatform
        {
            get { return dSdkPlatform; }
            set { dSdkPlatform = value; }
        }

        private Definitions.DeviceUxCategory dUxCategory;
        public Definitions.DeviceUxCategory UxCategory
        {
            get { return dUxCategory; }
            set { dUxCategory = value; }
        }


        private bool dHasAppliedSettings;
        public bool hasApplied => dHasAppliedSettings;
        internal void setHasApplied(bool b) => dHasAppliedSettings = b;

        /// <summary>
        /// Exceptions are only raised as an event, so they go nowhere when nobody subscribes.
        /// </summary>
        public override void onException(string area, Exception ex)
        {
            onExtensionException?.Invoke(area, ex);
        }

        /// <summary>
        /// Derived should override this method to perform cleanup.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke($"{nameof(Dispose)}:{ControllerId}");

            // Only the first call gets past this point; later calls still write the console line
            // above.
            if (System.Threading.Interlocked.Exchange(ref dIsDisposing, 1) != 0)
                return;

            try
            {
                stopPolling();
                disposeWrapper?.Invoke();
            }
            catch (Exception ex)
            {
                onException(nameof(Dispose), ex);
            }

            // Runs even if stopPolling or disposeWrapper threw.
            base.Dispose();
        }

        public virtual void Update() => onUpdate();

        public virtual void Link() { }

        public virtual void Trigger(string user) { }

        public virtual void updateDevice(BaseClass.SOLNOTECBaseDevice device) { }

        public virtual void onDebuggingStateChange(bool state)
        {
            isTesting = state;
            Settings.isTesting = state;
        }

        public virtual void onPlatformDisconnect() => stopPolling();

        /// <summary>
        /// Polling is grouped under the owning platform instance.
        /// </summary>
        public override object pollingScope => SdkPlatform;

        /// <summary>
        /// Watch for any config item fields.
        /// </summary>
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, System.Collections.Generic.IDictionary<string, DriverEntityValue?> values)
        {
            // Records that configuration was applied before the base class handles the values;
            // hasApplied reads this flag.
            setHasApplied(true);
            return base.ApplyConfigurationItems(action, stepId, values);
        }

        public void onLicenseStateChanged(bool state)
        {
            onConsole?.Invoke($"New license [{state}]");
            isLicensed = state;
            // isLicensed is updated first, then false calls onLicenseExpired and true calls
            // onIsLicensed.
            if (!isLicensed)
            {
                onLicenseExpired();
                return;
            }

            onIsLicensed();
        }
        #endregion

        private void toExtensionConsole(string e) => onExtensionConsole?.Invoke(e);
    }
}
