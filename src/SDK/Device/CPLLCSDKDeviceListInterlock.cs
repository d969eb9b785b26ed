/*
 * Makes a button list act as an interlock by building an interlock list, then reading its current
 * choice and passing mode changes on to it, logging each step to the console.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
	public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
	{
		public string Current
		{
			get
			{
				CPLLCSDKExtensionUIListInterlock interlockList = _list as CPLLCSDKExtensionUIListInterlock;
				// Returns an empty string, never null, when the list is of another type or has no
				// current choice.
				if (interlockList == null)
				{
					return string.Empty;
				}
				return interlockList.Current ?? string.Empty;
			}
		}

		public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
			: base(owner, device, item, number)
		{
		}

		protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
		{
			onConsole?.Invoke($"{getDevice().Name} CPLLCSDKDeviceListInterlock {item} : {number}");
			return new CPLLCSDKExtensionUIListInterlock(getOwner(), getDevice().coverType, 100, item, number);
		}

		public void setMode(string mode)
		{
			// The message is logged even when the list is not an interlock list; in that case the
			// mode change below is skipped without notice.
			onConsole?.Invoke(getDevice().Name + " CPLLCSDKDeviceListInterlock setMode : " + mode);
			(_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
		}
	}
}
