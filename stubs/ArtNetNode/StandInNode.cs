// A stand-in for a DMX node, which is a device and is not rebuilt here: it lets Find and a
// link be tried on one machine. It answers each ArtPoll with an ArtPollReply naming itself,
// and prints each ArtDmx or sACN data packet it gets: the protocol, the universe and the
// slots that are not zero.
//
//   dotnet run --project stubs/ArtNetNode -- <unicast address> <broadcast address> [name]
//
// Data is heard at the unicast address, polls at the broadcast address, both on the
// Art-Net port, and sACN at the unicast address on its port.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Stubs {
	public class StandInNode : IDisposable {
		public const int artNetPort	= 6454;
		public const int sacnPort	= 5568;

		public Action<string> onPrint = Console.WriteLine;

		private readonly string _name;
		private readonly List<UdpClient> _clients = new List<UdpClient>();

		public StandInNode(IPAddress unicast, IPAddress broadcast, string name) {
			_name = name;
			listen(new IPEndPoint(unicast, artNetPort));
			listen(new IPEndPoint(unicast, sacnPort));
			listen(new IPEndPoint(broadcast, artNetPort));
		}

		public static void Main(string[] args) {
			if (args.Length < 2) {
				Console.WriteLine("usage: ArtNetNode <unicast address> <broadcast address> [name]");
				return;
			}

			using (new StandInNode(IPAddress.Parse(args[0]), IPAddress.Parse(args[1]), args.Length > 2 ? args[2] : "Stand-in node")) {
				Console.WriteLine($"listening at {args[0]} and {args[1]}");
				Thread.Sleep(Timeout.Infinite);
			}
		}

		public void Dispose() {
			foreach (var client in _clients) {
				client.Dispose();
			}
		}

		private void listen(IPEndPoint at) {
			var client = new UdpClient();
			client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			client.Client.Bind(at);
			_clients.Add(client);
			new Thread(() => {
				try {
					while (true) {
						var from = new IPEndPoint(IPAddress.Any, 0);
						var data = client.Receive(ref from);
						heard(from, data);
					}
				} catch (Exception) {
					// Disposed.
				}
			}) { IsBackground = true }.Start();
		}

		private void heard(IPEndPoint from, byte[] data) {
			var artNet = data.Length >= 10 && Encoding.ASCII.GetString(data, 0, 8) == "Art-Net\0";
			if (artNet && data[9] == 0x20) {
				// The reply goes from the unicast socket, so that it names the node's own address.
				var reply = pollReply(((IPEndPoint)_clients[0].Client.LocalEndPoint).Address);
				_clients[0].Send(reply, reply.Length, from);
			} else if (artNet && data[9] == 0x50 && data.Length >= 18) {
				print("Art-Net", data[14] | (data[15] << 8), data.Skip(18));
			} else if (data.Length >= 126 && Encoding.ASCII.GetString(data, 4, 9) == "ASC-E1.17") {
				print("sACN", (data[113] << 8) | data[114], data.Skip(126));
			}
		}

		/// <summary>
		/// ArtPollReply: "Art-Net", OpPollReply (0x2100) low byte first, the node's address and
		/// port, then its short name at byte 26 and long name at byte 44.
		/// </summary>
		private byte[] pollReply(IPAddress address) {
			var reply = new byte[239];
			Encoding.ASCII.GetBytes("Art-Net").CopyTo(reply, 0);
			reply[9] = 0x21;
			address.GetAddressBytes().CopyTo(reply, 10);
			reply[14] = artNetPort & 0xFF;
			reply[15] = artNetPort >> 8;
			var name = Encoding.ASCII.GetBytes(_name);
			Array.Copy(name, 0, reply, 26, Math.Min(name.Length, 17));
			Array.Copy(name, 0, reply, 44, Math.Min(name.Length, 63));
			return reply;
		}

		private void print(string protocol, int universe, IEnumerable<byte> slots) {
			var set = slots.Select((level, i) => (level, slot: i + 1)).Where(s => s.level != 0);
			onPrint?.Invoke($"{protocol} universe {universe}: {string.Join(" ", set.Select(s => $"{s.slot}={s.level}"))}");
		}
	}
}
