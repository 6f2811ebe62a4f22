/*
 * Holds one day's forecast as plain settable properties and renders it as one line of text. The
 * text fields start empty rather than null, and the date starts at DateTime.MinValue.
 */
using System;

namespace SOLNOTEC.BaseClass {
	public class SOLNOTECWeatherForecast {
		#region Properties
		public DateTime date {
			get { return _date;		}
			set { _date = value;	}
		}

		public string conditions {
			get { return _conditions;	}
			set { _conditions = value;	}
		}

		public string icon {
			get { return _icon;		}
			set { _icon = value;	}
		}

		public double high {
			get { return _high;		}
			set { _high = value;	}
		}

		public double low {
			get { return _low;		}
			set { _low = value;		}
		}

		public long precipChance {
			get { return _precipChance;		}
			set { _precipChance = value;	}
		}
		#endregion

		#region Fields
		private DateTime _date		= DateTime.MinValue;
		private string _conditions	= string.Empty;
		private string _icon		= string.Empty;
		private double _high;
		private double _low;
		private long _precipChance;
		#endregion

		#region Constructor
		public SOLNOTECWeatherForecast() {
		}
		#endregion

		public override string ToString() {
			// The date prints in the current culture's short date form. The chance is followed by
			// a percent sign, so a precipChance of 40 reads as precipitation 40%.
			return string.Format("{0:d}: {1}, high {2}, low {3}, precipitation {4}%", date, conditions, high, low, precipChance);
		}
	}
}
