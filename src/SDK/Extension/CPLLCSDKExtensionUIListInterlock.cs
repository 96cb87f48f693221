using System.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
	/// <summary>
	/// A button list that holds one mode at a time: a mode takes the first free button when first
	/// set, and setting it turns every other button off.
	/// </summary>
	public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
	{
		public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int firstId, string item, int number)
			: base(owner, coverType, firstId, item, number)
		{
		}

		public string Current => buttons.FirstOrDefault(x => x.isOn)?.text ?? string.Empty;

		public void setMode(string mode)
		{
			var b = buttons.FirstOrDefault(x => x.text == mode) ?? buttons.FirstOrDefault(x => x.text == string.Empty);

			if (b != null) b.text = mode;
			foreach (var x in buttons) x.isOn = (x == b);
		}
	}
}
