namespace SOLNOTEC.BaseClass {
	/// <summary>
	/// What a sensor carries.
	/// </summary>
	public enum SOLNOTECWeatherSensorKind {
		temperature,
		humidity,
		wet,
		value
	}
}
