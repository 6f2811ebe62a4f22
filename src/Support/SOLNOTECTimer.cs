using System;
using System.Threading;

namespace SOLNOTEC.Support {
	/// <summary>
	/// Calls back after the interval, in milliseconds or seconds, and again after each
	/// interval when it repeats, until disposed.
	/// </summary>
	public class SOLNOTECTimer : IDisposable {
		#region Fields
		public Action<string, Exception> onException;

		private readonly Action _callback;
		private Timer _timer;
		#endregion

		#region Constructor
		public SOLNOTECTimer(Action callback, double interval, bool repeat, bool milliseconds) {
			_callback = callback;

			var due = TimeSpan.FromMilliseconds(milliseconds ? interval : interval * 1000);
			_timer = new Timer(tick, null, due, repeat ? due : Timeout.InfiniteTimeSpan);
		}
		#endregion

		#region Base
		public void Dispose() {
			_timer?.Dispose();
			_timer = null;
		}
		#endregion

		private void tick(object state) {
			try {
				_callback?.Invoke();
			} catch (Exception e) {
				onException?.Invoke("SOLNOTECTimer", e);
			}
		}
	}
}
