/*
 * Holds one sensor's identity, kind, presence and readings as plain settable properties, and
 * renders them as one line of text.
 */
namespace SOLNOTEC.BaseClass {
	public class SOLNOTECWeatherSensor {
		#region Properties
		public string id {
			get { return _id;		}
			set { _id = value;		}
		}

		public string name {
			get { return _name;		}
			set { _name = value;	}
		}

		public SOLNOTECWeatherSensorKind kind {
			get { return _kind;		}
			set { _kind = value;	}
		}

		public bool isPresent {
			get { return _isPresent;	}
			set { _isPresent = value;	}
		}

		public double temperature {
			get { return _temperature;	}
			set { _temperature = value;	}
		}

		public long humidity {
			get { return _humidity;		}
			set { _humidity = value;	}
		}

		public double value {
			get { return _value;	}
			set { _value = value;	}
		}

		public bool isWet {
			get { return _isWet;	}
			set { _isWet = value;	}
		}
		#endregion

		#region Fields
		private string _id		= string.Empty;
		private string _name	= string.Empty;
		private SOLNOTECWeatherSensorKind _kind;
		private bool _isPresent;
		private double _temperature;
		/// <summary>
		/// Humidity starts at -1 rather than zero, so a sensor never given a humidity prints
		/// humidity -1 in ToString.
		/// </summary>
		private long _humidity	= -1;
		private double _value;
		private bool _isWet;
		#endregion

		#region Constructor
		public SOLNOTECWeatherSensor() {
		}
		#endregion

		public override string ToString() {
			// The not-present marker appears only when isPresent is false, right after the
			// bracketed kind and before the colon, so that case reads as "id name (kind) not
			// present: temperature ...".
			return string.Format("{0} {1} ({2}){3}: temperature {4}, humidity {5}, value {6}, wet {7}", id, name, kind, isPresent ? string.Empty : " not present", temperature, humidity, value, isWet);
		}
	}
}
