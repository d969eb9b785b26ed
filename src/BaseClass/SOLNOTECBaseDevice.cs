/*
 * The devices that a controller announces and updates: a base device with its identity and
 * availability, a relay-type device with an on state, and a device with a list of buttons.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseDevice
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string URL { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public volatile bool isAvailable;
        public Action<string> onConsole;
    }

    public enum SOLNOTECMoveState
    {
        Idle,
        Active,
    }

    public class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
        public volatile bool isOn;
        public SOLNOTECMoveState state;
        public bool hasTransition;
        public bool isReadOnly;
    }

    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public int coverType;
    }

    /// <summary>
    /// The extension that owns a button list.
    /// </summary>
    public interface ICPLLCOwner
    {
    }
}
