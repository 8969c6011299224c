using System;
using System.Collections.Concurrent;
using System.Threading;
using Zennorio.Core;

namespace PrivoTo.Tests {
	/// <summary>
	/// Test helper: a UI thread of its own that runs the posted actions in order.
	/// </summary>
	public sealed class UIThread : IUIThreadHandler, IDisposable {
		private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
		private readonly Thread thread;

		public UIThread() {
			this.thread = new Thread(() => {
				foreach (var action in this.queue.GetConsumingEnumerable()) action();
			}) { IsBackground = true };
			this.thread.Start();
		}

		public bool IsOnUIThread => Thread.CurrentThread == this.thread;

		public void BeginInvoke(Action action) => this.queue.Add(action);

		public void Dispose() => this.queue.CompleteAdding();
	}

	/// <summary>
	/// Test helper: runs every action at once, as if the caller were the UI thread.
	/// </summary>
	public sealed class ImmediateUIThread : IUIThreadHandler {
		public bool IsOnUIThread => true;

		public void BeginInvoke(Action action) => action();
	}
}
