using System;
using System.Collections.Generic;
using Zennorio.Bluetooth.Reflection;

namespace Zennorio.Bluetooth {
	/// <summary>
	/// Runs several cleanup steps to the end, collecting what they throw, and throws it all
	/// together afterwards.
	/// </summary>
	internal sealed class TryCatchDisposalHelper {
		private readonly List<Exception> exceptions = new List<Exception>();

		internal bool HasException => exceptions.Count > 0;

		/// <summary>
		/// Null when nothing was thrown.
		/// </summary>
		internal Exception AllExceptions => HasException ? new AggregateException(exceptions) : null;

		internal void CatchAll(Action action, string message) {
			try {
				action();
			} catch (Exception ex) {
				exceptions.Add(new BluetoothException(message, ex));
			}
		}

		internal void RethrowAll() {
			if (HasException) {
				throw AllExceptions;
			}
		}
	}
}
