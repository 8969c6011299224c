namespace Zennorio.Core.SerialPort
{
    /// <summary>
    /// Outcome of parsing a single line.
    /// </summary>
    public enum ParseResult
    {
        Success,
        Error, // error in the sense that full line is surely parsed (or skipped) but some part is unparseable
        Inconclusive // line needs to accumulate and wait for another line
    }
}
