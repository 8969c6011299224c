/*
 * Serializes the Windows Bluetooth API calls through one process-wide semaphore with a count of
 * one. The blocking and async paths share it, so synchronous and asynchronous calls also wait for
 * each other, and each releases it in finally even when the call throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zennorio.Bluetooth {
	/// <summary>
	/// Runs the Windows Bluetooth API calls one at a time.
	/// </summary>
	internal static class BtApiSemaphore {
		private static readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

		internal static void Execute(Action action) {
			semaphore.Wait();
			try {
				action();
			} finally {
				semaphore.Release();
			}
		}

		internal static async Task ExecuteAsync(Func<Task> action) {
			await semaphore.WaitAsync().ConfigureAwait(false);
			try {
				await action().ConfigureAwait(false);
			} finally {
				semaphore.Release();
			}
		}

		internal static async Task<T> ExecuteAsync<T>(Func<Task<T>> function) {
			await semaphore.WaitAsync().ConfigureAwait(false);
			try {
				return await function().ConfigureAwait(false);
			} finally {
				semaphore.Release();
			}
		}
	}
}
