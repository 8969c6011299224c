/*
 * Exception that takes a message and an optional inner exception, both passed straight to the base
 * Exception.
 */
using System;

namespace Zennorio.Bluetooth.Reflection
{
	public class BluetoothException : Exception
	{
		public BluetoothException(string message, Exception innerException = null)
			: base(message, innerException)
		{
		}
	}
}
