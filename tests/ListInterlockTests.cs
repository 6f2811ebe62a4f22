/*
 * Checks that a list interlock over a device's buttons keeps only one mode selected at a time and
 * reports its actions through the owner's console callback. The test class is itself the owner and
 * gathers console lines into a list, so the exact message order can be asserted at the end.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using Xunit;

namespace SOLNOTEC.Tests {
	public class ListInterlockTests : ICPLLCOwner {
		private readonly List<string> log = new List<string>();

		public Action<string> onConsole { get { return log.Add; } }
		public object getListParent() { return null; }
		public CPLLCSDKExtensionUIListOptions getListOptions() { return new CPLLCSDKExtensionUIListOptions(); }

		[Fact]
		public void SetModeSelectsOneButtonAtATime() {
			var device = new SOLNOTECListButtonsDevice { Name = "Projector" };
			device.Buttons.AddRange(new[] { "A", "B", "C" });
			var list = new CPLLCSDKDeviceListInterlock(this, device, "Input", 3);

			list.setMode("B");
			Assert.Equal("B", list.Current);
			// Current is the first selected button, so "C" shows that "B" was cleared.
			list.setMode("C");
			Assert.Equal("C", list.Current);
			// "D" is not one of the buttons, so nothing stays selected and Current is empty, yet a
			// MODE:D line is still logged.
			list.setMode("D");
			Assert.Equal("", list.Current);

			Assert.Equal(new[] {
				"List Item Name: Projector => Input/3",
				"Device.List.Projector => MODE:B",
				"Device.List.Projector => MODE:C",
				"Device.List.Projector => MODE:D"
			}, log);
		}
	}
}
