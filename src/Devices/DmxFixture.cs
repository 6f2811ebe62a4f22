using System;
using System.Linq;

namespace SOLNOTEC.Devices {
	/// <summary>
	/// A light's fixture type: how many slots it takes, and how its intensity and colour map
	/// onto them.
	/// </summary>
	public class DmxFixture {
		#region Constants
		public static readonly DmxFixture Dimmer	= new DmxFixture("Dimmer", 1);
		public static readonly DmxFixture RGB		= new DmxFixture("RGB", 3);
		public static readonly DmxFixture RGBW		= new DmxFixture("RGBW", 4);
		private static readonly DmxFixture[] all	= { Dimmer, RGB, RGBW };
		#endregion

		#region Properties
		public int Channels { get { return _channels; } }
		#endregion

		#region Fields
		private readonly string _name;
		private readonly int _channels;
		#endregion

		#region Constructor
		private DmxFixture(string name, int channels) {
			_name		= name;
			_channels	= channels;
		}
		#endregion

		public static string[] names() {
			return all.Select(f => f._name).ToArray();
		}

		/// <summary>
		/// The fixture type of that name, in any case, or null.
		/// </summary>
		public static DmxFixture find(string name) {
			return all.FirstOrDefault(f => string.Equals(f._name, (name ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// The channel levels for an intensity and colour, each 0 to 255. A dimmer takes the
		/// intensity alone; RGBW moves what the three colours share onto its white channel.
		/// </summary>
		internal byte[] levels(int intensity, int red, int green, int blue) {
			if (Channels == 1) {
				return new[] { (byte)intensity };
			}

			var white	= Channels == 4 ? Math.Min(red, Math.Min(green, blue)) : 0;
			var colour	= new[] { red - white, green - white, blue - white, white };
			return colour.Take(Channels).Select(c => (byte)(c * intensity / 255)).ToArray();
		}

		public override string ToString() {
			return _name;
		}
	}
}
