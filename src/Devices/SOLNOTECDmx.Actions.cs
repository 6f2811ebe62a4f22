using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SOLNOTEC.Devices {
	public partial class SOLNOTECDmx {
		#region Fields
		public Action<DmxLight> onAdd;
		public Action<DmxLight> onUpdate;
		#endregion

		#region Network
		/// <summary>
		/// Adds the sender of an ArtPollReply to the nodes, once for each address. Called on the
		/// socket's own thread, so the list is locked.
		/// </summary>
		private void node(List<DmxNode> nodes, string ip, byte[] data) {
			if (data.Length < 10 || !data.Take(8).SequenceEqual(artNetId) || data[8] != 0x00 || data[9] != 0x21) {
				return;
			}

			// Short name: bytes 26 to 43, up to the first zero.
			var name = Encoding.ASCII.GetString(data.Skip(26).Take(18).TakeWhile(b => b != 0).ToArray());

			lock (nodes) {
				if (!nodes.Any(n => n.Address == ip)) {
					onConsole?.Invoke($"node({ip},{name})");
					nodes.Add(new DmxNode(ip, name));
				}
			}
		}
		#endregion
	}
}
