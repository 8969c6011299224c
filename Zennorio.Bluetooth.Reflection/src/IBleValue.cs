/*
 * Read-only byte payload that exposes its length, copies into a new or an existing array, and
 * converts to hex, ASCII or UTF-8 text.
 */
namespace Zennorio.Bluetooth.Reflection
{
	public interface IBleValue
	{
		int Length { get; }

		byte[] ToArray();

		int CopyTo(byte[] dstArray, int dstOffset, int maxCount, int srcOffset = 0);

		string ToHexString(string separator = " ");

		string ToAsciiString();

		string ToUtf8String();
	}
}
