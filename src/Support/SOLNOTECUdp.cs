/*
 * Wraps one IPv4 UDP socket bound to its port on all interfaces and read by its own background
 * thread. Start binds the socket and starts receive on it. Stop clears the shared _socket field
 * before disposing the socket, and receive loops only while that field still holds its own socket.
 * broadcastTargets is static and works out each interface's broadcast endpoint.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support {
	/// <summary>
	/// A UDP socket bound to its port on every interface, which sends to any endpoint and
	/// hands each datagram it receives to <see cref="onDataBytes"/>.
	/// </summary>
	public class SOLNOTECUdp : IDisposable {
		#region Properties
		public bool IsRunning { get { return _socket != null; } }
		#endregion

		#region Fields
		/// <summary>
		/// Called on the receive thread, not on the thread that called Start, with the sender's
		/// address as text.
		/// </summary>
		public Action<string, byte[]> onDataBytes;
		public Action<string, Exception> onException;
		public bool traceRx;

		/// <summary>
		/// Used only in log and exception texts, because the socket is always bound to
		/// IPAddress.Any.
		/// </summary>
		private readonly string _address;
		private readonly int _port;
		private readonly bool _dontFragment;
		private readonly bool _exclusive;
		private readonly bool _broadcast;
		private readonly bool _reuse;
		private Socket _socket;
		#endregion

		#region Constructor
		public SOLNOTECUdp(string address, int port, bool dontFragment, bool exclusive, bool broadcast, bool reuse) {
			_address		= address;
			_port			= port;
			_dontFragment	= dontFragment;
			_exclusive		= exclusive;
			_broadcast		= broadcast;
			_reuse			= reuse;
		}
		#endregion

		#region Base
		public void Dispose() {
			Stop();
		}
		#endregion

		#region Framework
		public void Start() {
			var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			try {
				socket.DontFragment = _dontFragment;
				socket.ExclusiveAddressUse = _exclusive;
				socket.EnableBroadcast = _broadcast;
				socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, _reuse);
				socket.Bind(new IPEndPoint(IPAddress.Any, _port));
			} catch (Exception e) {
				// On failure _socket stays null, so IsRunning is false, and the error goes to
				// onException instead of being thrown to the caller.
				socket.Dispose();
				onException?.Invoke($"Start({_address}:{_port})", e);
				return;
			}

			_socket = socket;
			new Thread(() => receive(socket)) { IsBackground = true }.Start();
		}

		public void Stop() {
			var socket = _socket;
			// Clearing the field first ends the receive loop and marks the exception from the
			// closed socket as expected.
			_socket = null;
			socket?.Dispose();
		}

		public void Send(byte[] data, IPEndPoint endPoint) {
			// Does nothing while the socket is stopped.
			_socket?.SendTo(data, endPoint);
		}

		private void receive(Socket socket) {
			var buffer = new byte[2048];
			while (_socket == socket) {
				try {
					EndPoint from = new IPEndPoint(IPAddress.Any, 0);
					var length = socket.ReceiveFrom(buffer, ref from);
					var ip = ((IPEndPoint)from).Address.ToString();
					if (traceRx) {
						Trace.WriteLine($"{_address}:{_port} from {ip}: {BitConverter.ToString(buffer, 0, length)}");
					}
					// The buffer is reused for the next datagram, so only a copy of its first
					// length bytes is handed on.
					onDataBytes?.Invoke(ip, buffer.Take(length).ToArray());
				} catch (Exception e) {
					// Stop closes the socket under a waiting receive, which is no error.
					if (_socket == socket) {
						onException?.Invoke($"receive({_address}:{_port})", e);
					}
				}
			}
		}

		/// <summary>
		/// The IPv4 broadcast address of each interface that is up, at the port. Loopback has none.
		/// </summary>
		public static List<IPEndPoint> broadcastTargets(int port, Action<string> onConsole, Action<string, Exception> onException) {
			var targets = new List<IPEndPoint>();
			try {
				foreach (var face in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)) {
					foreach (var unicast in face.GetIPProperties().UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork)) {
						var address	= unicast.Address.GetAddressBytes();
						var mask	= unicast.IPv4Mask.GetAddressBytes();
						for (var i = 0; i < 4; i++) {
							address[i] |= (byte)~mask[i];
						}
						targets.Add(new IPEndPoint(new IPAddress(address), port));
					}
				}
			} catch (Exception e) {
				// Targets found before the exception are still returned.
				onException?.Invoke("broadcastTargets", e);
			}

			onConsole?.Invoke($"broadcastTargets: {string.Join(", ", targets)}");
			return targets;
		}
		#endregion
	}
}
