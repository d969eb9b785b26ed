namespace SOLNOTEC.Support
{
    /// <summary>
    /// Texts shared by the drivers.
    /// </summary>
    public static class Strings
    {
        public const string SelectModel = "SelectModel";
        public const string onBatteryPairedNameDesc = "On Battery";
        public const string lowBatteryPairedNameDesc = "Low Battery";
    }
}
