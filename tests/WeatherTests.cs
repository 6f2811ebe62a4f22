/*
 * Checks the text that a weather forecast and a weather sensor give from ToString, under the
 * invariant culture so that date and number formats are fixed.
 */
using System;
using System.Globalization;
using SOLNOTEC.BaseClass;
using Xunit;

namespace SOLNOTEC.Tests {
	public class WeatherTests {
		[Fact]
		public void ForecastAndSensorDescribeThemselves() {
			var culture = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
			try {
				var forecast = new SOLNOTECWeatherForecast { date = new DateTime(2026, 12, 13, 8, 30, 0), conditions = "Rain", high = 7.5, low = 2, precipChance = 80 };
				Assert.Equal("12/13/2026: Rain, high 7.5, low 2, precipitation 80%", forecast.ToString());

				var sensor = new SOLNOTECWeatherSensor { id = "3", name = "Roof", kind = SOLNOTECWeatherSensorKind.wet, isWet = true };
				Assert.Equal("3 Roof (wet) not present: temperature 0, humidity -1, value 0, wet True", sensor.ToString());
			} finally {
				// Restoring the saved culture in finally keeps the invariant culture from leaking
				// into other tests, even when an assertion fails.
				CultureInfo.CurrentCulture = culture;
			}
		}
	}
}
