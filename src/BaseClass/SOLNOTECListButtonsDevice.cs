using System.Collections.Generic;

namespace SOLNOTEC.BaseClass {
	/// <summary>
	/// A device shown as a list of buttons: its name and the texts of its buttons.
	/// </summary>
	public class SOLNOTECListButtonsDevice {
		#region Properties
		public string Name {
			get { return _name;		}
			set { _name = value;	}
		}

		public List<string> Buttons {
			get { return _buttons;	}
		}
		#endregion

		#region Fields
		private string _name = string.Empty;
		private readonly List<string> _buttons = new List<string>();
		#endregion
	}
}
