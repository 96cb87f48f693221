/*
 * Makes the button-list device use an interlock list: newList builds one, and Current and setMode
 * reach it through a cast, yielding an empty string or doing nothing when the list is null or
 * another type.
 */
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
	public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
	{
		public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
			: base(owner, device, item, number)
		{

		}
		protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
		{
			onConsole?.Invoke($"[ {getDevice().Name} | {item} | {number} ]::newList():list is not initialized, so we will instantiate a new list interlock.");
			// Passes the owner and the settings' coverType along with the given item and count.
			return new CPLLCSDKExtensionUIListInterlock(getOwner(), getSettings().coverType, 100, item, number);
		}
		public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
		public void setMode(string mode)
		{
			onConsole?.Invoke($"[ {getDevice().Name} ]::setMode({mode}");
			(_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
		}
	}
}
