namespace SOLNOTEC.Devices {
	/// <summary>
	/// A network protocol that carries DMX: its port and the universes it can address.
	/// </summary>
	public class DmxProtocol {
		#region Constants
		public static readonly DmxProtocol sACN		= new DmxProtocol("sACN", SOLNOTECDmx.defaultPort, SOLNOTECDmx.universeMin, SOLNOTECDmx.universeMax);
		// 15 bits of universe: the low byte, then the next 7 bits.
		public static readonly DmxProtocol ArtNet	= new DmxProtocol("Art-Net", SOLNOTECDmx.artNetPort, 0, 32767);
		public static readonly DmxProtocol[] all	= { sACN, ArtNet };
		#endregion

		#region Properties
		public int Port			{ get { return _port;			} }
		public int UniverseMin	{ get { return _universeMin;	} }
		public int UniverseMax	{ get { return _universeMax;	} }
		#endregion

		#region Fields
		private readonly string _name;
		private readonly int _port;
		private readonly int _universeMin;
		private readonly int _universeMax;
		#endregion

		#region Constructor
		private DmxProtocol(string name, int port, int universeMin, int universeMax) {
			_name			= name;
			_port			= port;
			_universeMin	= universeMin;
			_universeMax	= universeMax;
		}
		#endregion

		public override string ToString() {
			return _name;
		}
	}
}
