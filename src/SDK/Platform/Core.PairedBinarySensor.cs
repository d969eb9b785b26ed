/*
 * A binary sensor that a platform exposes to the host for a relay-type device of its own: its key
 * and name come from the device and two texts, its value follows the device's on state and its
 * online state the device's availability.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedBinarySensor : CPLLCSDKPlatformExtension
    {
        private readonly SOLNOTECBaseDevice dDevice;

        public CPLLCSDKPairedBinarySensor(CPLLCSDKPlatform platform, SOLNOTECBaseDevice device, bool testing)
            : this(platform, device, testing, string.Empty, string.Empty)
        {
        }

        public CPLLCSDKPairedBinarySensor(CPLLCSDKPlatform platform, SOLNOTECBaseDevice device, bool testing, string keySubstring, string nameDesc)
            : base(platform, device.ID + keySubstring)
        {
            dDevice = device;
            Name = string.IsNullOrEmpty(nameDesc) ? device.Name : $"{device.Name} {nameDesc}";
            UxCategory = Crestron.DeviceDrivers.EntityModel.Data.Definitions.DeviceUxCategory.Sensor;
            onDebuggingStateChange(testing);
        }

        public string Name { get; }

        public bool Value => (dDevice as SOLNOTECRelayDevice)?.isOn ?? false;

        public bool isOnline => dDevice.isAvailable;

        public override string ToString() => $"{ControllerId} [{Name}] value={Value} online={isOnline}";
    }
}
