using System;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
	/// <summary>
	/// A device's list of buttons. The list is built in the constructor through newList, so a
	/// derived device decides its type; onConsole is shared by every list device, so it can be set
	/// before the constructor prints.
	/// </summary>
	public class CPLLCSDKDeviceButtonList
	{
		public static Action<string> onConsole;

		protected CPLLCSDKExtensionUIButtonList _list;

		private readonly ICPLLCOwner phOwner;
		private readonly SOLNOTECListButtonsDevice phDevice;

		public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
		{
			phOwner = owner;
			phDevice = device;
			_list = newList(item, number);
		}
		public ICPLLCOwner getOwner() => phOwner;
		public SOLNOTECListButtonsDevice getDevice() => phDevice;
		public SOLNOTECListButtonsDevice.Settings getSettings() => phDevice.settings;

		protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
		{
			return new CPLLCSDKExtensionUIButtonList(getOwner(), getSettings().coverType, 100, item, number);
		}
	}
}
