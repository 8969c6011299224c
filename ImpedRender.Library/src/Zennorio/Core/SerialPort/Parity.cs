namespace Zennorio.Core.SerialPort
{
    /// <summary>
    /// Values mirror System.IO.Ports.Parity so a cast between the two enums keeps the meaning.
    /// </summary>
    public enum Parity
    {
        // ReSharper disable once UnusedMember.Global
        None = (int)System.IO.Ports.Parity.None,
        Odd = (int)System.IO.Ports.Parity.Odd,
        Even = (int)System.IO.Ports.Parity.Even,
        Mark = (int)System.IO.Ports.Parity.Mark,
        // ReSharper disable once UnusedMember.Global
        Space = (int)System.IO.Ports.Parity.Space
    }
}
