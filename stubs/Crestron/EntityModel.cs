/*
 * Stand-in for the control system's driver entity model (Crestron.DeviceDrivers.EntityModel and
 * .EntityModel.Data), which no registry serves: what the host creates a driver with, the value it
 * applies to a configuration item, and the categories of the devices a driver exposes.
 */
namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>
    /// What the host hands a driver it creates.
    /// </summary>
    public class DriverControllerCreationArgs
    {
        public string Id { get; set; }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>
    /// One value the host applies to a configuration item: text or a number.
    /// </summary>
    public struct DriverEntityValue
    {
        public DriverEntityValue(object value) { Value = value; }

        public object Value { get; }
    }

    public static class Definitions
    {
        public enum DeviceUxCategory
        {
            Sensor,
        }
    }
}
