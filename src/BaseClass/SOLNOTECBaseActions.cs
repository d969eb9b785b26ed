/*
 * Base of a controller that links to one unit: its address and identity, its link and online
 * state, and the callbacks through which it reports to its owner.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseActions : IDisposable
    {
        public string Address { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        public volatile bool isLinked;
        public volatile bool isOnline;
        public bool isCentigrade;
        /// <summary>
        /// Seconds between polls; 0 or less turns polling off.
        /// </summary>
        public int pollingSeconds = 30;

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action onInvalidIP;
        public Action onBegin;
        public Action onEnd;
        /// <summary>
        /// A device announced once, when the controller first links.
        /// </summary>
        public Action<SOLNOTECBaseDevice> onAdd;
        /// <summary>
        /// A change to a device that onAdd announced.
        /// </summary>
        public Action<SOLNOTECBaseDevice> onUpdate;

        public virtual void Dispose()
        {
        }
    }
}
