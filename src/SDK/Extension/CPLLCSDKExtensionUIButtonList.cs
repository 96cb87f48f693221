using System.Collections.Generic;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
	/// <summary>
	/// A list of buttons for one item, drawn with the cover type; the buttons are numbered on from
	/// the first id.
	/// </summary>
	public class CPLLCSDKExtensionUIButtonList
	{
		public class Button
		{
			public int id;
			public string text = string.Empty;
			public bool isOn = false;
		}

		public readonly ICPLLCOwner owner;
		public readonly string coverType, item;
		public readonly List<Button> buttons = new List<Button>();

		public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int firstId, string item, int number)
		{
			this.owner = owner;
			this.coverType = coverType;
			this.item = item;

			for (var i = 0; i < number; i++) buttons.Add(new Button { id = firstId + i });
		}
	}
}
