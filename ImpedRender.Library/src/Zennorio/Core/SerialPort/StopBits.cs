/*
 * Each member has the same numeric value as its System.IO.Ports.StopBits counterpart, so a cast
 * converts directly between the two enums.
 */
namespace Zennorio.Core.SerialPort
{
    public enum StopBits
    {
        // ReSharper disable once UnusedMember.Global
        None = (int)System.IO.Ports.StopBits.None,
        One = (int)System.IO.Ports.StopBits.One,
        Two = (int)System.IO.Ports.StopBits.Two,
        OnePointFive = (int)System.IO.Ports.StopBits.OnePointFive
    }
}
