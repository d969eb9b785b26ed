/*
 * What a platform calls on the devices and extensions it pairs.
 */
using System;

namespace SOLNOTEC.SDK.Platform.Interfaces
{
    public interface IPlatformDevice
    {
        /// <summary>
        /// The device that this one is paired with has changed.
        /// </summary>
        void updateDevice(BaseClass.SOLNOTECBaseDevice device);
    }

    public interface IPlatformExtension : IDisposable
    {
        void onDebuggingStateChange(bool state);

        void onPlatformDisconnect();
    }
}
