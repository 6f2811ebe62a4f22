using System;
using System.Linq;

namespace SOLNOTEC.Devices {
	/// <summary>
	/// One light of a DMX link: where it is placed, as what fixture type, and its intensity
	/// and colour, which go out on its slots.
	/// </summary>
	public class DmxLight {
		#region Properties
		public int ID				{ get { return _id;				} }
		public int Start			{ get { return _start;			} }
		public int Channels			{ get { return _fixture == null ? 0 : _fixture.Channels;	} }

		public string Name {
			get { return _name;		}
			set { _name = value;	}
		}

		/// <summary>
		/// False while parked by a link with fewer lights.
		/// </summary>
		public bool isAvailable {
			get { return _isAvailable;	}
			set { _isAvailable = value;	}
		}

		public bool isPlaced { get { return isAvailable && Start > 0 && _fixture != null; } }

		/// <summary>
		/// Transition time in milliseconds: a level set while it is above zero fades.
		/// </summary>
		public int TT {
			get { return _tt;	}
			set { _tt = value;	}
		}
		#endregion

		#region Fields
		public Action<string> onConsole;
		public Action<string, Exception> onException;

		internal byte[] fadeFrom;
		internal byte[] fadeTo;
		internal DateTime fadeBegin;
		internal long fadeMs;

		private readonly SOLNOTECDmx _dmx;
		private readonly int _id;
		private string _name;
		private bool _isAvailable = true;
		private int _start;
		private DmxFixture _fixture;
		private int _tt;
		private int _intensity;
		private int _red	= 255;
		private int _green	= 255;
		private int _blue	= 255;
		#endregion

		#region Constructor
		public DmxLight(SOLNOTECDmx dmx, int id) {
			_dmx	= dmx;
			_id		= id;
			_name	= $"Light {id}";
		}
		#endregion

		#region Fixture
		/// <summary>
		/// Places the light at a start slot as the fixture type of that name. Gives an empty
		/// string when accepted, otherwise why not.
		/// </summary>
		public string place(int start, string fixture) {
			onConsole?.Invoke($"place({ID},{start},{fixture})");
			return _dmx.validate(this, start, DmxFixture.find(fixture));
		}

		internal void setOnFixture(int start, DmxFixture fixture) {
			_start		= start;
			_fixture	= fixture;
		}

		/// <summary>
		/// For a parked light coming back: takes it off its fixture when a light placed
		/// meanwhile holds any of its slots.
		/// </summary>
		internal void setOnFixture() {
			var end = Start + Channels;
			if (_dmx.Lights.Any(l => l != this && l.isPlaced && l.Start < end && Start < l.Start + l.Channels)) {
				onConsole?.Invoke($"setOnFixture({ID}) off {_fixture}: its slots are taken");
				_fixture = null;
			}
		}

		internal byte[] getColourIntensity() {
			return _fixture.levels(_intensity, _red, _green, _blue);
		}
		#endregion

		#region Levels
		/// <summary>
		/// Sets the intensity, 0 to 255, and sends it.
		/// </summary>
		public void setIntensity(int intensity) {
			onConsole?.Invoke($"setIntensity({ID},{intensity})");
			_intensity = clamp(intensity);
			send();
		}

		/// <summary>
		/// Sets the colour, each part 0 to 255, and sends it.
		/// </summary>
		public void setColour(int red, int green, int blue) {
			onConsole?.Invoke($"setColour({ID},{red},{green},{blue})");
			_red	= clamp(red);
			_green	= clamp(green);
			_blue	= clamp(blue);
			send();
		}

		private void send() {
			try {
				_dmx.sendFixture(this);
			} catch (Exception e) {
				onException?.Invoke("send", e);
			}
		}

		private static int clamp(int level) {
			return Math.Max(0, Math.Min(255, level));
		}
		#endregion

		public override string ToString() {
			return Name;
		}
	}
}
