using System;

namespace SOLNOTEC.BaseClass {
	/// <summary>
	/// The base of a device: the delegates a host program hands in, and the link state that
	/// the device sets.
	/// </summary>
	public class SOLNOTECBaseActions : IDisposable {
		#region Properties
		public bool isLinked {
			get { return _isLinked;		}
			protected set { _isLinked = value;	}
		}

		public bool isOnline {
			get { return _isOnline;		}
			protected set { _isOnline = value;	}
		}

		public string Address {
			get { return _address;		}
			protected set { _address = value;	}
		}
		#endregion

		#region Fields
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action onBegin;
		public Action onEnd;
		public Action<string> onError;
		public Action onInvalidIP;

		private bool _isLinked;
		private bool _isOnline;
		private string _address = string.Empty;
		#endregion

		#region Base
		public virtual void Dispose() {
		}
		#endregion
	}
}
