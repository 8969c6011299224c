/*
 * Line ending choices: four CR/LF orderings plus Any.
 */
namespace Zennorio.Core.SerialPort
{
    public enum LineTerminator
    {
        CRLF,
        LF,
        CR,
        LFCR,
        Any
    }
}
