namespace SOLNOTEC.Devices {
	/// <summary>
	/// An Art-Net node that answered an ArtPoll: its address and short name.
	/// </summary>
	public class DmxNode {
		#region Properties
		public string Address	{ get { return _address;	} }
		public string Name		{ get { return _name;		} }
		#endregion

		#region Fields
		private readonly string _address;
		private readonly string _name;
		#endregion

		#region Constructor
		public DmxNode(string address, string name) {
			_address	= address;
			_name		= name;
		}
		#endregion

		public override string ToString() {
			return $"{Name} ({Address})";
		}
	}
}
