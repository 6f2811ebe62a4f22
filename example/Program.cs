using System;
using System.Linq;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.Example {
	/// <summary>
	/// Plays the host control program: it creates the library's classes, hands them its
	/// delegates and runs them.
	///   dotnet run --project example -- &lt;address&gt; sacn|artnet
	///   dotnet run --project example -- find		(only inside a network namespace of your own)
	///   dotnet run --project example -- serial
	/// </summary>
	public class Program : ICPLLCOwner {
		public Action<string> onConsole { get { return s => Console.WriteLine("console: " + s); } }
		// The touch panel is a device and is not driven here.
		public object getListParent() { return null; }
		public CPLLCSDKExtensionUIListOptions getListOptions() { return new CPLLCSDKExtensionUIListOptions(); }

		public static void Main(string[] args) {
			var dmx = new SOLNOTECDmx {
				onError		= s => Console.WriteLine("error: " + s),
				onInvalidIP	= () => Console.WriteLine("error: invalid address"),
				onException	= (where, e) => Console.WriteLine($"exception in {where}: {e.Message}"),
				onAdd		= light => Console.WriteLine("add: " + light),
				onUpdate	= light => Console.WriteLine($"update: {light}, available {light.isAvailable}"),
				onSend		= bytes => Console.WriteLine($"send: {bytes.Length} bytes, {BitConverter.ToString(bytes.Take(8).ToArray())}")
			};
			dmx.setConsole(s => Console.WriteLine("console: " + s));

			var mode = args.Length > 0 ? args[0] : "serial";
			if (mode == "find") {
				foreach (var node in dmx.Find()) {
					Console.WriteLine("found: " + node);
				}
			} else {
				if (mode == "serial") {
					dmx.LinkSerial(2);
				} else {
					dmx.Link(mode, 0, 1, 2, args.Length > 1 && args[1] == "artnet" ? DmxProtocol.ArtNet : DmxProtocol.sACN);
				}

				var lights = dmx.Lights;
				if (lights.Count == 2) {
					Console.WriteLine("place: " + lights[0].place(1, "RGBW") + lights[1].place(5, "Dimmer"));
					lights[0].setColour(255, 128, 0);
					lights[0].setIntensity(255);
					lights[1].TT = 400;
					lights[1].setIntensity(200);
					Thread.Sleep(600);
					Console.WriteLine("slots: " + string.Join(" ", dmx.Slots().Take(8)));
				}
			}
			dmx.Dispose();

			var device = new SOLNOTECListButtonsDevice { Name = "Projector" };
			device.Buttons.AddRange(new[] { "HDMI", "VGA", "Video" });
			var list = new CPLLCSDKDeviceListInterlock(new Program(), device, "Input", 3);
			list.setMode("VGA");
			Console.WriteLine("Current: " + list.Current);

			Console.WriteLine(new SOLNOTECWeatherForecast { date = DateTime.Today, conditions = "Sunny", high = 21.5, low = 12, precipChance = 10 });
			Console.WriteLine(new SOLNOTECWeatherSensor { id = "1", name = "Garden", kind = SOLNOTECWeatherSensorKind.temperature, isPresent = true, temperature = 18.5 });
		}
	}
}
