/*
 * Drives SOLNOTECDmx over loopback sockets and a serial link, and checks the bytes that come out.
 * Each network test binds its own 127.0.0.x listener, with address reuse, on the protocol's port.
 * It then reads packets until one matches and fails after 3 seconds without a packet. In sACN
 * packets the slots start at byte 126 and the universe sits at 113–114, high byte first. In ArtDmx
 * the opcode is at 8–9, the universe at 14–15 low byte first, and the slots start at 18.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SOLNOTEC.Devices;
using SOLNOTEC.Stubs;
using SOLNOTEC.Support;
using Xunit;

// Tests share the protocols' ports, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLNOTEC.Tests {
	public class DmxTests {
		private static UdpClient listen(string address, int port) {
			var client = new UdpClient();
			client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			client.Client.Bind(new IPEndPoint(IPAddress.Parse(address), port));
			return client;
		}

		/// <summary>
		/// Packets that fail until are dropped, and each wait lasts up to 3000 ms, so a sender that
		/// stops fails the test and does not hang it.
		/// </summary>
		private static byte[] receive(UdpClient client, Func<byte[], bool> until) {
			while (true) {
				var packet = client.ReceiveAsync();
				Assert.True(packet.Wait(3000), "nothing arrived");
				if (until(packet.Result.Buffer)) {
					return packet.Result.Buffer;
				}
			}
		}

		[Fact]
		public void SacnLinkSendsLevelsAtPlacedSlotsAndKeepsAlive() {
			using var listener = listen("127.0.0.2", SOLNOTECDmx.defaultPort);
			using var dmx = new SOLNOTECDmx { Priority = 150, SourceName = "Test desk", keepAliveSeconds = 0.2 };
			dmx.Link("127.0.0.2", 0, 300, 2);
			var lights = dmx.Lights;
			Assert.Equal("", lights[0].place(1, "RGB"));
			Assert.Equal("", lights[1].place(10, "dimmer"));
			lights[0].setColour(255, 0, 128);
			lights[0].setIntensity(255);
			lights[1].setIntensity(100);

			// Byte 126 + 9 is slot 10, the dimmer, so this waits for the packet that carries its
			// level of 100.
			var packet = receive(listener, p => p[126 + 9] == 100);
			// RGB at full intensity keeps the colour unchanged, and slot 4 is unplaced and stays
			// 0.
			Assert.Equal(new byte[] { 255, 0, 128, 0 }, packet.Skip(126).Take(4));
			Assert.Equal(150, packet[108]);
			Assert.Equal("Test desk", Encoding.UTF8.GetString(packet, 44, 9));
			// Universe 300 is 0x012C, sent high byte first as 1, 44.
			Assert.Equal(new byte[] { 1, 44 }, packet.Skip(113).Take(2));
			// With keepAliveSeconds at 0.2 and no change, the next packet must repeat the same
			// slots.
			Assert.Equal(packet.Skip(126), receive(listener, p => true).Skip(126));
		}

		[Fact]
		public void ArtNetLinkSendsArtDmxWithUniverse() {
			using var listener = listen("127.0.0.3", SOLNOTECDmx.artNetPort);
			using var dmx = new SOLNOTECDmx();
			// The port passed is defaultPort, yet Port reads artNetPort afterwards.
			dmx.Link("127.0.0.3", SOLNOTECDmx.defaultPort, 300, 1, DmxProtocol.ArtNet);
			Assert.Equal(SOLNOTECDmx.artNetPort, dmx.Port);
			dmx.Lights[0].place(512, "Dimmer");
			dmx.Lights[0].setIntensity(50);

			var packet = receive(listener, p => true);
			Assert.Equal(new byte[] { 0x00, 0x50 }, packet.Skip(8).Take(2));
			// The same universe 300 goes low byte first here: 0x2C, 0x01.
			Assert.Equal(new byte[] { 0x2C, 0x01 }, packet.Skip(14).Take(2));
			// Slot 512 is byte 18 + 511, the last slot of the universe.
			Assert.Equal(50, packet[18 + 511]);
		}

		[Fact]
		public void PlacingRefusedChangesNoSlotAndMovingClearsTheOldSlots() {
			using var dmx = new SOLNOTECDmx();
			dmx.LinkSerial(2);
			var lights = dmx.Lights;
			Assert.Equal("", lights[0].place(5, "RGBW"));
			lights[0].setIntensity(255);
			var before = dmx.Slots();
			// With the default colour 255, 255, 255, RGBW moves all of it to white, so slot 8
			// (index 7) gets 255 and slots 5 to 7 get 0.
			Assert.Equal(255, before[7]);

			Assert.Equal("Unknown light type.  Use Dimmer, RGB, RGBW", lights[1].place(1, "Laser"));
			Assert.Equal("The slot must be from 1 to 512", lights[1].place(0, "Dimmer"));
			Assert.Equal("RGBW at slot 510 extends past the end of the universe (512)", lights[1].place(510, "RGBW"));
			Assert.Equal("Slot 6 clashes with Light 1 at 5-8", lights[1].place(6, "RGB"));
			// None of the four refused placings may change any slot.
			Assert.Equal(before, dmx.Slots());
			Assert.False(lights[1].isPlaced);

			Assert.Equal("", lights[0].place(20, "Dimmer"));
			// Moving to slot 20 clears slot 8 and puts the dimmer's 255 at index 19.
			Assert.Equal(0, dmx.Slots()[7]);
			Assert.Equal(255, dmx.Slots()[19]);
		}

		[Fact]
		public void LevelWithTransitionTimeFades() {
			using var listener = listen("127.0.0.4", SOLNOTECDmx.defaultPort);
			using var dmx = new SOLNOTECDmx();
			dmx.Link("127.0.0.4", 0, 1, 1);
			var light = dmx.Lights[0];
			light.place(1, "Dimmer");
			light.TT = 400;
			light.setIntensity(200);

			var levels = new List<byte>();
			// Collects slot 1 of each packet until the fade reaches 200; with TT at 400, at least
			// one packet must carry a level in between.
			receive(listener, p => { levels.Add(p[126]); return p[126] == 200; });
			Assert.Contains(levels, level => level > 0 && level < 200);
			Assert.Equal(200, dmx.Slots()[0]);
		}

		[Fact]
		public void SetSlotClampsAndSkipsSlotsOutOfRange() {
			using var dmx = new SOLNOTECDmx();
			dmx.setSlot(3, 300);
			dmx.setSlot(0, 9);
			dmx.setSlot(513, 9);
			var slots = dmx.Slots();
			// Slots hands out a copy, so this write must not show in the next read.
			slots[3] = 7;
			// 300 is clamped to 255 at slot 3; slots 0 and 513 lie outside 1 to 512 and are
			// skipped.
			Assert.Equal(new byte[] { 0, 0, 255, 0 }, dmx.Slots().Take(4));
			Assert.Equal(1, dmx.Slots().Count(s => s != 0));
		}

		[Fact]
		public void RelinkParksLightsAndBringsThemBackOffSlotsTakenMeanwhile() {
			var updated = new List<DmxLight>();
			using var dmx = new SOLNOTECDmx { onUpdate = updated.Add };
			dmx.LinkSerial(3);
			var lights = dmx.Lights;
			lights[0].place(1, "Dimmer");
			lights[1].place(2, "Dimmer");
			lights[2].place(3, "RGB");
			lights[0].setIntensity(10);
			lights[1].setIntensity(20);
			lights[2].setIntensity(255);

			// One light parks lights 2 and 3, reports each through onUpdate and clears their
			// slots, which leaves only light 1's 10.
			dmx.LinkSerial(1);
			Assert.Equal(new[] { 2, 3 }, updated.Select(l => l.ID));
			Assert.False(lights[2].isAvailable);
			Assert.Equal(new byte[] { 10, 0, 0, 0, 0 }, dmx.Slots().Take(5));

			// Light 1 takes a parked light's slot, which placing allows.
			Assert.Equal("", lights[0].place(3, "Dimmer"));
			updated.Clear();
			// Light 3 comes back available but off its fixture, because light 1 now holds slot 3;
			// light 2 returns to slot 2 with its 20.
			dmx.LinkSerial(3);
			Assert.Equal(new[] { 2, 3 }, updated.Select(l => l.ID));
			Assert.True(lights[2].isAvailable);
			Assert.False(lights[2].isPlaced);
			Assert.Equal(new byte[] { 0, 20, 10, 0, 0 }, dmx.Slots().Take(5));
		}

		[Fact]
		public void LinkErrorsAreReportedBetweenBeginAndEnd() {
			var events = new List<string>();
			using var dmx = new SOLNOTECDmx {
				onBegin = () => events.Add("begin"),
				onEnd = () => events.Add("end"),
				onInvalidIP = () => events.Add("invalid"),
				onError = events.Add
			};
			dmx.Link("node", 0, 1, 1);
			dmx.Link("127.0.0.5", 0, 0, 1);
			dmx.Link("127.0.0.5", 0, 32768, 1, DmxProtocol.ArtNet);
			// Each call is refused: an address reported invalid, universes 0 and 32768 outside
			// each protocol's range, and 171 or 0 lights.
			dmx.Link("127.0.0.5", 0, 1, 171);
			dmx.LinkSerial(0);

			Assert.Equal(new[] {
				"begin", "invalid", "end",
				"begin", "Universe for sACN must be from 1 to 63999 inclusively", "end",
				"begin", "Universe for Art-Net must be from 0 to 32767 inclusively", "end",
				"begin", "The Lights must be from 1 to 170 inclusively", "end",
				"begin", "The Lights must be from 1 to 170 inclusively", "end"
			}, events);
			Assert.False(dmx.isLinked);
		}

		[Fact]
		public void SerialSendsChangedSlotsOnlyUntilRefresh() {
			var sent = new List<byte[]>();
			using var dmx = new SOLNOTECDmx { onSend = sent.Add };
			dmx.LinkSerial(1);
			dmx.setSlot(1, 10);
			dmx.setSlot(5, 128);
			dmx.setSlot(5, 128);
			dmx.Refresh();

			// Three setSlot calls between LinkSerial and Refresh must give a single 4-byte send
			// between two 2048-byte ones.
			Assert.Equal(new[] { 2048, 4, 2048 }, sent.Select(s => s.Length));
			Assert.Equal(new byte[] { 0xE0, 0x04, 0x01, 0x00 }, sent[1]);
		}

		[Fact]
		public void FindListsANodeOnceAndReopensTheArtNetLink() {
			// Find broadcasts: it runs only in the namespace that tests/run makes.
			Assert.Equal(new[] { "10.77.0.255:6454" }, SOLNOTECUdp.broadcastTargets(SOLNOTECDmx.artNetPort, null, null).Select(t => t.ToString()));

			var printed = new BlockingCollection<string>();
			using var node = new StandInNode(IPAddress.Parse("127.0.0.6"), IPAddress.Parse("10.77.0.255"), "Test node") { onPrint = printed.Add };
			using var dmx = new SOLNOTECDmx();
			dmx.Link("127.0.0.6", 0, 1, 1, DmxProtocol.ArtNet);

			var found = Assert.Single(dmx.Find(1));
			Assert.Equal("127.0.0.6", found.Address);
			Assert.Equal("Test node", found.Name);

			dmx.setSlot(1, 42);
			// onPrint runs on the node's receive thread, so the line is taken from a blocking
			// collection with a 3-second wait; it shows the Art-Net link still sends after Find.
			Assert.True(printed.TryTake(out var line, 3000));
			Assert.Equal("Art-Net universe 1: 1=42", line);
		}
	}
}
