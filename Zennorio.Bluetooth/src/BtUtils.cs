using System.Threading;

namespace Zennorio.Bluetooth {
	/// <summary>
	/// Atomic reads and swaps of references and of flags kept as ints (0 or 1). The flag helpers
	/// are extension methods, so both BtUtils.Get(ref flag) and flag.Get() reach them.
	/// </summary>
	internal static class BtUtils {
		internal static T Get<T>(ref T field) where T : class {
			return Interlocked.CompareExchange(ref field, null, null);
		}

		/// <summary>
		/// Returns the old value.
		/// </summary>
		internal static T Set<T>(ref T field, T value) where T : class {
			return Interlocked.Exchange(ref field, value);
		}

		internal static bool Get(this ref int flag) {
			return Interlocked.CompareExchange(ref flag, 0, 0) != 0;
		}

		/// <summary>
		/// Returns the old value.
		/// </summary>
		internal static bool Set(this ref int flag, bool value) {
			return Interlocked.Exchange(ref flag, value ? 1 : 0) != 0;
		}

		/// <summary>
		/// Sets the flag only if it holds expectedOldValue (by default the opposite of newValue);
		/// true when it did.
		/// </summary>
		internal static bool TrySet(this ref int flag, bool newValue, bool? expectedOldValue = null) {
			int expected = (expectedOldValue ?? !newValue) ? 1 : 0;
			return Interlocked.CompareExchange(ref flag, newValue ? 1 : 0, expected) == expected;
		}
	}
}
