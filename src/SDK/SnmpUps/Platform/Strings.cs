/*
 * Constant texts of the SNMP UPS driver: its domain and name, the id of its address step, the ids,
 * labels and descriptions of its configuration items, and suffixes for sensor keys.
 */
namespace SOLNOTEC.SDK.SnmpUps.Platform
{
    /// <summary>
    /// The texts of the SNMP UPS driver.
    /// </summary>
    public static class Strings
    {
        public const string Domain = "SnmpUps";
        public const string DriverName = "SNMP UPS";
        public const string stepIPAddress = "IPAddress";

        /// <summary>
        /// The example host keys its applied values by configIPAddresses and, given a second
        /// argument, configPublicCommunity, and applies them in step stepIPAddress.
        /// </summary>
        public const string configIPAddresses = "IPAddresses";
        public const string propIPAddresses = "UPS addresses";
        public const string descIPAddresses = "Addresses of the UPS units, each with an optional :port, separated by commas, semicolons or spaces.";
        public const string configPublicCommunity = "PublicCommunity";
        public const string propPublicCommunity = "SNMP community";
        public const string descPublicCommunity = "The SNMP read community; blank means public.";
        public const string configLowRuntimeMinutes = "LowRuntimeMinutes";
        public const string propLowRuntimeMinutes = "Low runtime minutes";
        public const string descLowRuntimeMinutes = "On battery, a runtime at or below this many minutes counts as low battery; 0 turns the test off.";
        public const string pollingPropertiesDesc = "Seconds between polls of each UPS.";

        /// <summary>
        /// Either can serve as the keySubstring of a CPLLCSDKPairedBinarySensor, which appends it
        /// to the device ID, giving two sensors of one device distinct keys.
        /// </summary>
        public const string onBatteryPairedKeySubstring = "_onbattery";
        public const string lowBatteryPairedKeySubstring = "_lowbattery";
    }

    public static class UpsMib
    {
        public const string DefaultPublicCommunity = "public";
    }
}
