using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices {
	public partial class SOLNOTECDmx : SOLNOTECBaseActions {
		#region Constants
		public const int defaultPort	= 5568;
		public const int slots			= 512;
		public const int universeMin	= 1;
		public const int universeMax	= 63999;
		public const int lightsMax		= 170;
		public const int fadeStepMs		= 40;
		public const int artNetPort		= 6454;
		public const int defaultBaud	= 38400;
		#endregion
		
		#region Properties
		/// <summary>
		/// Returns a copy taken under the lock, so callers can enumerate it while links and fades
		/// change the list.
		/// </summary>
		public List<DmxLight> Lights {
			get {
				lock (_lock) {
					return _lights.ToList();
				}
			}
		}
		

		public int Universe		{ get { return _universe;	} private set { _universe = value;		} }
		public int Port			{ get { return _port;		} private set { _port = value;			} }
		public DmxProtocol Protocol	{ get { return _protocol;	} private set { _protocol = value;		} }

		public int Priority {
			get { return _priority;		}
			set { _priority = value;	}
		}

		public string SourceName {
			get { return _sourceName;		}
			set { _sourceName = value;		}
		}

		public double keepAliveSeconds {
			get { return _keepAliveSeconds;		}
			set { _keepAliveSeconds = value;	}
		}

		public bool hasSent			{ get { return _hasSent;	} }
		public byte[] LastPacket	{ get { return _lastPacket;	} private set { _lastPacket = value;	} }

		public bool isSerial		{ get { return _isSerial;	} private set { _isSerial = value;		} }
		public int Baud				{ get { return _baud;		} set { _baud = value;					} }
		public int LevelScale		{ get { return _levelScale;	} set { _levelScale = value;			} }
		#endregion
		
		#region Fields
		public Action<byte[]> onSend;

		private int _universe	= 1;
		private int _port		= defaultPort;
		private DmxProtocol _protocol = DmxProtocol.sACN;
		private int _priority = 100;
		private string _sourceName = "Crestron DMX";

		private double _keepAliveSeconds = 1.0;
		private byte[] _lastPacket;
		private bool _isSerial;
		private int _baud = defaultBaud;
		/// <summary>
		/// 257 maps a byte level onto the full 16 bit analog range: 255 * 257 = 65535, and 128 *
		/// 257 = 32896.
		/// </summary>
		private int _levelScale = 257;

		private readonly object _lock = new object();
		private readonly List<DmxLight> _lights		= new List<DmxLight>();
		private readonly byte[] _slots				= new byte[slots];
		/// <summary>
		/// A new CID for each instance, so each one names itself as a separate sACN source.
		/// </summary>
		private readonly byte[] _cid				= Guid.NewGuid().ToByteArray();
		/// <summary>
		/// Starts at -1, which no byte level can equal, so the first serial send after construction
		/// or Refresh carries all 512 slots.
		/// </summary>
		private readonly int[] _serialSent		= Enumerable.Repeat(-1, slots).ToArray();
		private readonly object _sendLock	= new object();
		private readonly Stopwatch _serialClock	= Stopwatch.StartNew();
		private long _serialReady;

		private SOLNOTECUdp _udp;
		private IPEndPoint _endPoint;
		private bool _hasSent;

		private SOLNOTECTimer _keepAliveTimer;
		private SOLNOTECTimer _fadeTimer;

		/// <summary>Art-Net packet ID: "Art-Net" and a null.</summary>
		private static readonly byte[] artNetId = {
			0x41, 0x72, 0x74, 0x2D, 0x4E, 0x65, 0x74, 0x00
		};

		/// <summary>ArtPoll: "Art-Net" + OpPoll (0x2000) + ProtVer (14).</summary>
		private static readonly byte[] artPoll = {
			0x41, 0x72, 0x74, 0x2D, 0x4E, 0x65, 0x74, 0x00,
			0x00, 0x20, 0x00, 0x0E, 0x00, 0x00
		};

		/// <summary>E1.31 ACN packet identifier: "ASC-E1.17".</summary>
		private static readonly byte[] sacnPreamble = {
			0x41, 0x53, 0x43, 0x2D, 0x45, 0x31, 0x2E, 0x31,
			0x37, 0x00, 0x00, 0x00
		};

		private byte _artSequence;
		private byte _dataSequence;
		#endregion

		#region Constructor
		public SOLNOTECDmx() {
		}
		#endregion

		#region Base
		public override void Dispose() {
			onConsole?.Invoke("disposing");
			try {
				lock (_lock) {
					stopNetwork();
					// Cleared so that a serial send still running returns at once instead of
					// handing more data to onSend.
					isSerial = false;
					isLinked = false;
				}
			} catch (Exception e) {
				onException?.Invoke("disposing", e);
			}
		}

		public void setConsole(Action<string> console) {
			onConsole = console;
			onConsole?.Invoke("setConsole");

			lock (_lock) {
				foreach (var light in _lights) {
					light.onConsole = console;
				}
			}
		}
		#endregion

		#region Framework
		public void Link(string address, int port, int universe, int lights, DmxProtocol protocol = null) {
			onConsole?.Invoke($"Link({(protocol ?? DmxProtocol.sACN)},{address},{port},{universe},{lights})");
			try {
				onBegin?.Invoke();

				// A null address is treated as empty and so fails as an invalid IP.
				if (!IPAddress.TryParse((address ?? string.Empty).Trim(), out var ip)) {
					onInvalidIP?.Invoke();
					return;
				}

				if (protocol == null) {
					protocol = DmxProtocol.sACN;
				}

				if (universe < protocol.UniverseMin || universe > protocol.UniverseMax) {
					onError?.Invoke($"Universe for {protocol} must be from {protocol.UniverseMin} to {protocol.UniverseMax} inclusively");
					return;
				}

				if (lights < 1 || lights > lightsMax) {
					onError?.Invoke($"The Lights must be from 1 to {lightsMax} inclusively");
					return;
				}

				// A port that is any protocol's default is replaced with this protocol's own port.
				// This stops a default port from one protocol carrying over when the protocol is
				// switched.
				if (port <= 0 || port > 65535 || DmxProtocol.all.Any(p => p.Port == port)) {
					port = protocol.Port;
				}

				var lightsAdd	= new List<DmxLight>();
				var lightsUpdate	= new List<DmxLight>();

				bool sendNow;
				lock (_lock) {
					// The old socket and timers go, and running fades finish at their targets,
					// before the address and universe change.
					stopNetwork();
					isSerial = false;

					Address = ip.ToString();
					Port = port;
					Universe = universe;
					Protocol = protocol;
					_endPoint = new IPEndPoint(ip, port);

					startNetwork();
					place(lights, lightsAdd, lightsUpdate);

					isLinked = true;
					isOnline = true;
					// Resent only if something has gone out before, so linking alone never pushes
					// the universe.
					sendNow = _hasSent;
				}

				// Raised outside the lock, so handlers may call back into this class.
				foreach (var light in lightsAdd) {
					onAdd?.Invoke(light);
				}

				foreach (var light in lightsUpdate) {
					onUpdate?.Invoke(light);
				}

				if (sendNow) {
					sendState(false);
				}
			} catch (Exception e) {
				onException?.Invoke("Link", e);
			} finally {
				onEnd?.Invoke();
			}
		}

		/// <summary>
		/// Creates the lights up to the requested count, brings back any that were
		/// parked, and parks the lights beyond the requested count.
		/// </summary>
		private void place(int lights, List<DmxLight> lightsAdd, List<DmxLight> lightsUpdate) {
			onConsole?.Invoke($"place({lights})");

			for (var i = 1; i <= lights; i++) {
				var light = _lights.FirstOrDefault(l => l.ID == i);

				if (light == null) {
					light = new DmxLight(this, i) { onConsole = onConsole, onException = onException };
					_lights.Add(light);
					lightsAdd.Add(light);
				} else if (!light.isAvailable) {
					// Parking cleared this light's slots. Putting it back writes its levels into
					// them again.
					if (light.Start > 0 && _lights.Any(l => l != light && l.isPlaced)) {
						light.setOnFixture();
					}
					light.isAvailable = true;
					putSlots(light);
					lightsUpdate.Add(light);
				}
			}

			// Lights past the count are parked, not removed. A later link with more lights brings
			// them back under the same ID.
			foreach (var light in _lights.Where(l => l.ID > lights)) {
				clearSlots(light);
				light.isAvailable = false;
				lightsUpdate.Add(light);
			}
		}

		internal string validate(DmxLight light, int start, DmxFixture fixture) {
			onConsole?.Invoke($"validate({light.ID},{start},{fixture})");

			if (fixture == null) {
				return "Unknown light type.  Use " + string.Join(", ", DmxFixture.names());
			}

			if (start < 1 || start > slots) {
				return $"The slot must be from 1 to {slots}";
			}

			// The whole fixture must fit. For example, 4 channels at slot 510 would need slot 513,
			// so they are refused.
			if (start + fixture.Channels - 1 > slots) {
				return $"{fixture} at slot {start} extends past the end of the universe ({slots})";
			}

			bool sendNow;
			lock (_lock) {
				foreach (var other in _lights.Where(l => l != light && l.isPlaced)) {
					for (var slot = start; slot < start + fixture.Channels; slot++) {
						// Each slot is checked against the other light's range, from Start up to
						// but not including Start + Channels.
						if (slot >= other.Start && slot < other.Start + other.Channels) {
							return $"Slot {slot} clashes with {other.Name} at {other.Start}-{other.Start + other.Channels - 1}";
						}
					}
				}

				// The fade is cancelled before the old slots are cleared, so no fade tick writes
				// into the old position.
				light.fadeTo = null;
				clearSlots(light);
				light.setOnFixture(start, fixture);
				putSlots(light);
				sendNow = _hasSent;
			}

			if (sendNow) {
				sendState(false);
			}
			// An empty string means the placement was accepted.
			return string.Empty;
		}
		#endregion

		#region Network
		private void startNetwork() {
			onConsole?.Invoke($"startNetwork({Address}:{Port})");
			_udp = new SOLNOTECUdp(Address, Port, false, false, true, true) { onException = onException, traceRx = false };
			_udp.Start();
		}

		private void stopNetwork() {
			onConsole?.Invoke("stopNetwork");
			_keepAliveTimer?.Dispose();
			_keepAliveTimer = null;

			lock (_lock) {
				_fadeTimer?.Dispose();
				_fadeTimer = null;

				foreach (var light in _lights.Where(l => l.fadeTo != null)) {
					finish(light);
				}
			}

			// _udp is nulled before the socket stops, so sends made meanwhile find no socket and
			// skip.
			var udp = _udp;
			_udp = null;

			if (udp != null) {
				udp.Stop();
				udp.Dispose();
			}
		}

		/// <summary>
		/// Finds Art-Net nodes on the network by broadcasting an ArtPoll twice over the
		/// given number of seconds and gathering the replies.  An Art-Net link is closed
		/// while listening and opened again afterwards.
		/// </summary>
		public List<DmxNode> Find(int seconds = 2) {
			onConsole?.Invoke($"Find({seconds})");

			var nodes = new List<DmxNode>();

			SOLNOTECUdp find = null;
			var restart = false;
			try {
				lock (_lock) {
					if (_udp != null && Protocol == DmxProtocol.ArtNet) {
						_udp.Stop();
						_udp.Dispose();
						_udp = null;
						restart = true;
					}
				}

				// Listens on every interface at the Art-Net port. A linked Art-Net socket was
				// released above so this one can bind.
				find = new SOLNOTECUdp("0.0.0.0", artNetPort, false, false, true, true) { onException = onException, traceRx = false };
				find.onDataBytes = (ip, data) => node(nodes, ip, data);
				find.Start();

				if (!find.IsRunning) {
					onError?.Invoke($"Unable to listen on port {artNetPort}");
					return nodes;
				}

				var targets = SOLNOTECUdp.broadcastTargets(artNetPort, onConsole, onException);
				for (var poll = 0; poll < 2; poll++) {
					foreach (var target in targets) {
						find.Send(artPoll, target);
					}

					// Each poll waits half the time. With seconds = 2 that is two waits of 1000
					// ms, and anything under 1 still waits 500 ms each.
					Thread.Sleep(Math.Max(1, seconds) * 500);
				}
			} catch (Exception e) {
				onException?.Invoke("Find", e);
			} finally {
				if (find != null) {
					find.onDataBytes = null;
					find.Stop();
					find.Dispose();
				}

				if (restart) {
					lock (_lock) {
						// Reopened only if still linked over Art-Net and no other link opened a
						// socket meanwhile.
						if (_udp == null && isLinked && !isSerial && Protocol == DmxProtocol.ArtNet) {
							startNetwork();
						}
					}
				}
			}

			lock (nodes) {
				onConsole?.Invoke($"Find Gives {nodes.Count}: {string.Join(", ", nodes)}");
				return nodes.ToList();
			}
		}
		#endregion
		
		#region Fixtures
		internal void sendFixture(DmxLight light) {
			onConsole?.Invoke($"sendFixture({light},{light.TT})");
			if (!light.isPlaced) {
				return;
			}

			lock (_lock) {
				// A fade needs somewhere to send. Otherwise the levels are written straight into
				// the slots.
				if (light.TT > 0 && (_udp != null || isSerial)) {
					fade(light, light.TT);
					return;
				} else {
					light.fadeTo = null;
					putSlots(light);
				}
			}

			sendState(false);
		}

		/// <summary>
		/// Begins ramping the slots from the level they are now to the light's current
		/// levels, over <paramref name="milliseconds"/>.
		/// </summary>
		private void fade(DmxLight light, long milliseconds) {
			onConsole?.Invoke($"fade({light.ID},{milliseconds})");

			var target	= light.getColourIntensity();
			var start	= new byte[target.Length];
			Array.Copy(_slots, light.Start - 1, start, 0, target.Length);

			light.fadeFrom	= start;
			light.fadeTo	= target;
			light.fadeBegin	= DateTime.UtcNow;
			light.fadeMs	= milliseconds;

			if (_fadeTimer == null) {
				_fadeTimer = new SOLNOTECTimer(fadeCallback, fadeStepMs, true, true) { onException = onException };
			}
		}

		/// <summary>
		/// Works out the level now for every light still fading, sends the universe,
		/// then cancels the timer once no light is still fading.
		/// </summary>
		private void fadeCallback() {
			try {
				lock (_lock) {
					var now = DateTime.UtcNow;
					var fading = false;

					foreach (var light in _lights.Where(l => l.fadeTo != null)) {
						// Elapsed share of the fade. For example, 250 ms into a 1000 ms fade from
						// 0 to 200 gives 0.25, so the slot is 50.
						var fraction = Math.Max(0.0, (now - light.fadeBegin).TotalMilliseconds / light.fadeMs);

						// A light unplaced mid-fade stops fading at once.
						if (fraction >= 1.0 || !light.isPlaced) {
							finish(light);
						} else {
							for (var i = 0; i < light.fadeTo.Length; i++) {
								_slots[light.Start - 1 + i] = (byte)Math.Round(light.fadeFrom[i] + (light.fadeTo[i] - light.fadeFrom[i]) * fraction);
							}
							fading = true;
						}
					}

					if (!fading) {
						_fadeTimer?.Dispose();
						_fadeTimer = null;
					}
				}

				// Sent on every tick, including the last one, so the levels written by finish go
				// out.
				sendState(true);
			} catch (Exception e) {
				onException?.Invoke("fadeCallback", e);
			}
		}

		private void finish(DmxLight light) {
			onConsole?.Invoke("finish " + light.ID);
			light.fadeTo = null;
			putSlots(light);
		}
		#endregion
		
		#region DMX
		/// <summary>
		/// Sets one slot (1 to 512) to a level, then sends the universe.
		/// </summary>
		public void setSlot(int slot, int value) {
			onConsole?.Invoke($"setSlot({slot},{value})");
			if (slot < 1 || slot > slots) {
				return;
			}

			lock (_lock) {
				_slots[slot - 1] = (byte)Math.Max(0, Math.Min(255, value));
			}

			sendState(false);
		}

		/// <summary>
		/// A copy of all 512 slots as currently held.
		/// </summary>
		public byte[] Slots() {
			onConsole?.Invoke("Slots");
			lock (_lock) {
				return (byte[])_slots.Clone();
			}
		}

		private void putSlots(DmxLight light) {
			if (!light.isPlaced) {
				return;
			}

			var colour = light.getColourIntensity();
			Array.Copy(colour, 0, _slots, light.Start - 1, colour.Length);
		}

		private void clearSlots(DmxLight light) {
			if (!light.isPlaced) {
				return;
			}

			Array.Clear(_slots, light.Start - 1, light.Channels);
		}

		/// <summary>
		/// Sends the universe as it now stands - over the network, or through
		/// <see cref="onSend"/> for serial - and starts the network keep-alive.
		/// </summary>
		private void sendState(bool fadeStep) {
			if (!fadeStep) {
				// Skipped on fade ticks, which come every 40 ms.
				onConsole?.Invoke($"sendState(U{Universe},{(isSerial ? "FB STRING DMX_EAMX" : $"{_endPoint}")})");
			}
			try {
				if (isSerial) {
					putSerial(fadeStep);
					lock (_lock) {
						_hasSent = true;
					}
					return;
				}

				sendPacket();

				lock (_lock) {
					_hasSent = true;
					// Started after the first network send. It repeats the universe every
					// keepAliveSeconds; zero or less turns it off.
					if (_keepAliveTimer == null && keepAliveSeconds > 0 && _udp != null) {
						_keepAliveTimer = new SOLNOTECTimer(keepAlive, keepAliveSeconds, true, false) { onException = onException };
					}
				}
			} catch (Exception e) {
				onException?.Invoke("sendState", e);
			}
		}

		private void keepAlive() {
			try {
				sendPacket();
			} catch (Exception e) {
				onException?.Invoke("keepalive", e);
			}
		}

		private void sendPacket() {
			SOLNOTECUdp udp;
			IPEndPoint endPoint;
			byte[] packet;

			lock (_lock) {
				udp = _udp;
				endPoint = _endPoint;
				// Built under the lock so the packet is a consistent snapshot, then sent outside
				// the lock.
				packet = buildPacket();
				LastPacket = packet;
			}

			if (udp == null || endPoint == null) {
				return;
			}

			udp.Send(packet, endPoint);
		}

		/// <summary>
		/// The packet for the protocol in use.
		/// </summary>
		private byte[] buildPacket() {
			return Protocol == DmxProtocol.ArtNet ? buildArtNet() : buildSacn();
		}

		/// <summary>
		/// Art-Net ArtDmx packet for one universe.
		/// </summary>
		private byte[] buildArtNet() {
			var packet = new byte[18 + slots];
			Array.Copy(artNetId, 0, packet, 0, artNetId.Length);
			packet[8] = 0x00;									// OpDmx (0x5000), low byte first
			packet[9] = 0x50;
			packet[11] = 0x0E;									// protocol version

			//	ArtDmx frame: sequence, physical port, subnet/universe (low byte), subnet/universe (high), slot count (big endian)
			packet[12] = _artSequence = (byte)(_artSequence == 255 ? 1 : _artSequence + 1);
			packet[13] = 0x00;
			// Universe low byte, then the next 7 bits. Universe 300 (0x12C) gives 0x2C, 0x01.
			packet[14] = (byte)Universe;
			packet[15] = (byte)((Universe >> 8) & 0x7F);
			// 512 slots gives 0x02, 0x00.
			packet[16] = (byte)(slots >> 8);
			packet[17] = (byte)(slots & 0xFF);

			Array.Copy(_slots, 0, packet, 18, slots);
			return packet;
		}

		/// <summary>
		/// E1.31 data packet for one universe: a root layer naming this sender by its
		/// own CID, a framing layer, then a DMP layer with the start code and the slots.
		/// </summary>
		private byte[] buildSacn() {
			// 126 bytes of headers and start code, plus 512 slots.
			var packet = new byte[126 + slots];
			packet[1] = 0x10;									// root layer: preamble size
			Array.Copy(sacnPreamble, 0, packet, 4, sacnPreamble.Length);

			// 638 - 16 = 622.
			var root = packet.Length - 16;						// PDUs run from here to the end
			set16(packet, 16, 0x7000 | (root & 0x0FFF));		// root layer: flags+length, PDU from here to the end
			packet[21] = 4;										// DATA vector
			Array.Copy(_cid, 0, packet, 22, 16);					// this sender's 16 byte CID

			// 638 - 38 = 600.
			var data = packet.Length - 38;						// within this, to the end
			set16(packet, 38, 0x7000 | (data & 0x0FFF));
			packet[43] = 0x02;									// data packet vector

			var source = Encoding.UTF8.GetBytes(SourceName ?? string.Empty);
			// At most 63 bytes are copied, so the name field always keeps a trailing zero.
			Array.Copy(source, 0, packet, 44, Math.Min(source.Length, 63));
			// Clamped to 0 to 200.
			packet[108] = (byte)Math.Max(0, Math.Min(200, Priority));
			// Wraps from 255 to 0.
			packet[111] = _dataSequence++;
			// Big endian here, unlike the Art-Net universe.
			packet[113] = (byte)(Universe >> 8);
			packet[114] = (byte)Universe;

			// 638 - 115 = 523.
			var channels = packet.Length - 115;					// remaining PDUs, as far as the 512th slot
			set16(packet, 115, 0x7000 | (channels & 0x0FFF));
			packet[117] = 0x02;									// DMP vector - set property
			packet[118] = 0xA1;									//	address type and data type
			packet[122] = 0x01;									//	address increment
			// 0x0201 = 513: the start code at byte 125, which is left at 0, plus 512 slots.
			packet[123] = 0x02;									//	property value count (513)
			packet[124] = 0x01;
			Array.Copy(_slots, 0, packet, 126, slots);

			return packet;
		}

		/// <summary>
		/// The top nibble is always 0x7, and only the low 12 bits of the length are kept, so a
		/// length above 4095 would be cut.
		/// </summary>
		private static void set16(byte[] b, int at, int value) {
			b[at]		= (byte)(0x70 | ((value >> 8) & 0x0F));
			b[at + 1]	= (byte)value;
		}
		#endregion
		
		#region Serial
		/// <summary>
		/// Links to a node reached over a serial port rather than the network.  The
		/// changed slots are handed to <see cref="onSend"/> whenever the universe is sent.
		/// </summary>
		public void LinkSerial(int lights) {
			onConsole?.Invoke($"LinkSerial({lights})");
			try {
				onBegin?.Invoke();

				if (lights < 1 || lights > lightsMax) {
					onError?.Invoke($"The Lights must be from 1 to {lightsMax} inclusively");
					return;
				}

				var lightsAdd	= new List<DmxLight>();
				var lightsUpdate	= new List<DmxLight>();

				bool sendNow;
				lock (_lock) {
					stopNetwork();
					isSerial = true;

					// No address or endpoint, so sendPacket and the keep-alive have nothing to
					// send to.
					Address = string.Empty;
					_endPoint = null;

					place(lights, lightsAdd, lightsUpdate);

					isLinked = true;
					isOnline = true;
					sendNow = _hasSent;
				}

				foreach (var light in lightsAdd) {
					onAdd?.Invoke(light);
				}

				foreach (var light in lightsUpdate) {
					onUpdate?.Invoke(light);
				}

				if (sendNow) {
					sendState(false);
				}
			} catch (Exception e) {
				onException?.Invoke("LinkSerial", e);
			} finally {
				onEnd?.Invoke();
			}
		}

		/// <summary>
		/// Marks every slot as unsent, so that the next send carries the whole universe,
		/// and sends it now if anything has been sent before.
		/// </summary>
		public void Refresh() {
			onConsole?.Invoke($"Refresh(isSerial {isSerial},_hasSent {_hasSent})");
			// Only serial keeps track of sent slots; network sends always carry the whole
			// universe.
			if (!isSerial) {
				return;
			}

			bool sendNow;
			lock (_lock) {
				for (var i = 0; i < slots; i++) {
					_serialSent[i] = -1;
				}
				sendNow = _hasSent;
			}

			if (sendNow) {
				sendState(false);
			}
		}

		/// <summary>
		/// Hands the slots that changed since the last send to <see cref="onSend"/>, as
		/// analog sends.  While a fade runs, a step is held back until the previous send
		/// has had time to go out at the baud rate.
		/// </summary>
		private void putSerial(bool fadeStep) {
			// _sendLock keeps whole sends, callback included, in order. _lock is released before
			// the callback so it may call back into this class.
			lock (_sendLock) {
				byte[] raw;
				lock (_lock) {
					if (!isSerial) {
						return;
					}

					var now = _serialClock.ElapsedMilliseconds;
					// Only fade ticks are held back. Direct changes always go out.
					if (fadeStep && _fadeTimer != null && now < _serialReady) {
						return;	// held back - the next fade step sends it all
					}

					var data = new List<byte>();
					for (var s = 0; s < slots; s++) {
						// Only changed slots are sent, and each is marked sent before the callback
						// runs.
						if (_serialSent[s] != _slots[s]) {
							_serialSent[s] = _slots[s];
							data.AddRange(xsigAnalog(s, _slots[s] * LevelScale));
						}
					}

					if (data.Count == 0) {
						return;
					}

					raw = data.ToArray();
					LastPacket = raw;

					//	the time these bytes take at 10 bits each, in milliseconds; the
					//	next send may go no sooner than that after this one
					var frame = raw.Length * 10000.0 / Math.Max(1200, Baud);
					// A send made before the last one is due queues behind it instead of starting
					// from now.
					_serialReady = Math.Max(now, _serialReady) + (long)frame;
				}

				onSend?.Invoke(raw);
			}
		}

		/// <summary>
		/// One analog send: the index (0 to 1023) and a 16 bit value, packed into four
		/// bytes with the value's top bits in the first byte.
		/// </summary>
		public static byte[] xsigAnalog(int index, int value) {
			// Slot indexes 0 to 511 always fit.
			index = Math.Max(0, Math.Min(1023, index));
			value = Math.Max(0, Math.Min(65535, value));

			return new byte[] {
				(byte)(0xC0 | ((value >> 10) & 0x30) | ((index >> 7) & 0x07)),
				(byte)(index & 0x7F),
				(byte)((value >> 7) & 0x7F),
				(byte)(value & 0x7F)
			};
		}
		#endregion
	}
}
