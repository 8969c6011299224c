/*
 * Parses caliper lines of the form "DATA=<n>mm,BAT=<n>mV" into CaliperMeasurement values and hands
 * them to the base class, which raises them as data events. A single compiled regex is shared by
 * all instances and is created on first construction through the injected compiler. Blank lines
 * are Inconclusive; any other line that does not match or parse is an Error.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;

namespace Zennorio.Core.SerialPort.Caliper
{
    public class BluetoothCaliperParser : TextParserBase<CaliperMeasurement>
    {
        const string RegexPattern = @"\s*DATA\s*=\s*(\+?\d+)\s*mm\s*,\s*BAT\s*=\s*(\+?\d+)\s*mV\s*";

        private static Regex regex;

        public BluetoothCaliperParser(IUIThreadHandler uiHandler, IRegexCompiler regexCompiler) : base(uiHandler)
        {
            if (regexCompiler == null)
            {
                throw new ArgumentNullException(nameof(regexCompiler));
            }

            if (regex == null)
            {
                // CompareExchange keeps whichever regex is stored first when several constructors
                // race. A losing thread's compiled regex is discarded.
                Interlocked.CompareExchange(ref regex, regexCompiler.Compile(RegexPattern, RegexOptions.IgnoreCase), null);
            }
        }

        public override SerialPortParameters DefaultParameters
        {
            get
            {
                // Matches the base defaults except for the CRLF line terminator.
                return new SerialPortParameters(
                    9600, Parity.None, 8, StopBits.One, LineTerminator.CRLF, SerialPortParameters.DefaultReadTimeout, "COM1"
                );
            }
        }

        public override ParseResult OnLineRead(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return ParseResult.Inconclusive;
            Match match = regex.Match(line);
            // Example: "DATA = +12 mm, BAT=3700mV" gives 12 and 3700. The match is not anchored,
            // so surrounding text is tolerated. The pattern allows no minus sign, so the
            // measurement constructor's negative checks cannot fire here. A number too large for
            // int fails TryParse, and the line counts as an Error.
            if (match.Success &&
                int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lengthInMM) &&
                int.TryParse(match.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var batteryInMV))
            {
                RaiseDataReceived(new CaliperMeasurement(lengthInMM, batteryInMV));
                return ParseResult.Success;
            }
            else
            {
                return ParseResult.Error;
            }
        }
    }
}
