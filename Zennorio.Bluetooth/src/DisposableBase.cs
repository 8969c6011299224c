using System;
using System.Threading;

namespace Zennorio.Bluetooth {
	/// <summary>
	/// Dispose runs OnDispose once, whoever calls it and how often; IsDisposed is already true
	/// while OnDispose runs.
	/// </summary>
	public abstract class DisposableBase : IDisposable {
		private int _isDisposed;

		public bool IsDisposed => Volatile.Read(ref _isDisposed) != 0;

		protected void ThrowIfDisposed() {
			if (IsDisposed) {
				throw new ObjectDisposedException(GetType().Name);
			}
		}

		public void Dispose() {
			if (Interlocked.Exchange(ref _isDisposed, 1) != 0) {
				return;
			}
			OnDispose();
		}

		protected virtual void OnDispose() {
		}
	}
}
