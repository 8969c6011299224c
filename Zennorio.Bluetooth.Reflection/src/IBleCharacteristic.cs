/*
 * Describes one characteristic with a back-reference to its service, its UUID, its capability
 * flags, and async read, write and notification-subscription operations, plus a Notify event that
 * hands handlers the characteristic, a timestamp and the value.
 */
using System;
using System.Threading.Tasks;

namespace Zennorio.Bluetooth.Reflection
{
	public interface IBleCharacteristic
	{
		IBleService Service { get; }

		Guid Uuid { get; }

		bool CanRead { get; }

		bool CanWriteWithResponse { get; }

		bool CanWriteWithoutResponse { get; }

		bool CanNotify { get; }

		event Action<IBleCharacteristic, DateTimeOffset, IBleValue> Notify;

		bool IsSubscribedToNotify { get; }

		Task SubscribeToNotifyAsync();

		Task UnsubscribeFromNotifyAsync();

		Task<IBleValue> ReadAsync();

		Task WriteAsync(IBleValue value, bool withResponse);
	}
}
