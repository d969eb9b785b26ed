/*
 * A device's button list, owned by an extension. The list itself is built by newList, which a
 * derived list overrides to build another kind.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;
        protected CPLLCSDKExtensionUIButtonList _list;
        private readonly ICPLLCOwner dOwner;
        private readonly SOLNOTECListButtonsDevice dDevice;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            dOwner = owner;
            dDevice = device;
            _list = newList(item, number);
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(getOwner(), getDevice().coverType, 100, item, number);
        }

        /// <summary>
        /// The owner.
        /// </summary>
        protected ICPLLCOwner getOwner() => dOwner;

        /// <summary>
        /// The button list device.
        /// </summary>
        protected SOLNOTECListButtonsDevice getDevice() => dDevice;
    }
}
