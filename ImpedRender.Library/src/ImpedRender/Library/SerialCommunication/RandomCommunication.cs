/*
 * Simulates a serial device in memory. Each command written is answered at once with a randomly
 * generated reply, written into a MemoryStream shared by a writer and a reader. ReadLine later
 * returns that reply one line at a time after a short sleep. The reply's shape comes only from the
 * command's first two characters. Ok replies may be padded with blank lines, and numeric replies
 * may be broken across several lines, so callers must gather lines until the reply is complete.
 */
using ImpedRender.Library.ViewModel;
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace ImpedRender.Library.SerialCommunication
{
    public class RandomCommunication : CommunicationBase, IDisposable
    {
        /// <summary>
        /// Each ReadLine sleeps this long (140 ms) to imitate device latency.
        /// </summary>
        private static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(140d);

        private readonly Random rnd;
        private readonly StreamWriter responseWriter;
        private readonly StreamReader responseReader;
        private bool isDisposed;

        public RandomCommunication(ProjectViewModel projectVM)
            : base(projectVM)
        {
            this.rnd = new Random();
            var responseStream = new MemoryStream();
            this.responseWriter = new StreamWriter(responseStream, Encoding.ASCII)
            {
                NewLine = NewLine,
                AutoFlush = true
            };
            // The reader and writer wrap the same stream and share its single Position.
            // AppendResponse restores that position after writing so the reader sees the new text.
            this.responseReader = new StreamReader(responseStream);
        }

        /// <summary>
        /// Sets the flag after disposing both wrappers; from then on every transport method throws
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            this.responseReader.Dispose();
            this.responseWriter.Dispose();
            this.isDisposed = true;
        }

        protected override void WriteLine(string text)
        {
            if (this.isDisposed) throw new ObjectDisposedException(null);

            // Blank commands produce no reply, so a following ReadLine gets nothing from them.
            if (string.IsNullOrWhiteSpace(text)) return;

            // A command shorter than two characters makes Substring in ParseCommand throw
            // ArgumentOutOfRangeException; an unknown prefix throws ArgumentException.
            var (expectedResponseKind, expectedResponseNumbers) = ParseCommand(text);
            this.AppendResponse(this.GenerateResponse(expectedResponseKind, expectedResponseNumbers));
        }

        protected override string ReadLine()
        {
            if (this.isDisposed) throw new ObjectDisposedException(null);

            Thread.Sleep(Delay);
            // Returns null when no unread text is left in the stream.
            return this.responseReader.ReadLine();
        }

        /// <summary>
        /// Only checks disposal; any unread reply lines stay in the stream.
        /// </summary>
        protected override void ReadAndDiscardAll()
        {
            if (this.isDisposed) throw new ObjectDisposedException(null);
        }

        /// <summary>
        /// Maps a command prefix to the reply shape it gets. "%" and "!" commands get an
        /// acknowledgement. "?" commands get a fixed count of numbers, for example 2 for "?G" and
        /// 256 for "?F".
        /// </summary>
        private (SerialResponseKind kind, int numbers) ParseCommand(string text)
        {
            switch (text.Substring(0, 2))
            {
                case "!G": //SetMNVoltageGain
                case "!S": //SetABCurrentSensitivity
                case "!R": //ReadADCRawValue
                case "!H": //SetPinsOnHigh
                case "!V": //SetMaxABVoltage
                case "!I": //SetSensorCount
                case "!D": //SetDividerEnabled
                case "%A": //SetA
                case "%B": //SetB
                case "%M": //SetM
                case "%N": //SetN
                    return (SerialResponseKind.Ok, 0);
                case "?V": //GetMaxABVoltage
                case "?B": //GetBattery
                    return (SerialResponseKind.Numbers, 1);
                case "?G": //GetGainAndSensitivity
                    return (SerialResponseKind.Numbers, 2);
                case "?M":
                    return (SerialResponseKind.Numbers, 14);
                case "?F":
                    return (SerialResponseKind.Numbers, 16 * 16);
                default:
                    throw new ArgumentException($"Unexpected command: \"{text}\"!");
            }
        }

        private void AppendResponse(string str)
        {
            if (string.IsNullOrEmpty(str)) return;

            // The writer writes at the stream's current position. Moving Position back to the
            // saved value lets the reader's next read start at the newly written text.
            var old = this.responseReader.BaseStream.Position;
            this.responseWriter.WriteLine(str);
            this.responseReader.BaseStream.Position = old;
        }

        private string GenerateResponse(SerialResponseKind expectedResponseKind, int expectedResponseNumbers)
        {
            switch (expectedResponseKind)
            {
                case SerialResponseKind.Empty:
                    return this.rnd.Next(2) != 0 ? " \t  \r\n   " : string.Empty;
                case SerialResponseKind.Ok:
                    // Each of the two acknowledgement forms is chosen with equal chance. The
                    // padded form yields blank lines around a line that reads " OK!  ".
                    return this.rnd.Next(2) != 0 ? "\r\n OK!  \r\n \r\n" : "Ok!";
                case SerialResponseKind.Unknown:
                    return "UNKNOWN";
                case SerialResponseKind.Numbers:
                    var sb = new StringBuilder();
                    for (int i = 0; i < expectedResponseNumbers; ++i)
                    {
                        // With a 1-in-10 chance per value, a line break goes before the number
                        // instead of a space. A numeric reply can therefore span several ReadLine
                        // calls.
                        if (this.rnd.Next(10) == 0)
                        {
                            sb.Append("  \r\n ");
                        }
                        else
                        {
                            sb.Append(' ');
                        }
                        // Values are uniform in [-6000, 6000), for example NextDouble 0.75 gives
                        // (1.5 - 1) * 6000 = 3000. They are formatted round-trip with the
                        // invariant culture, so the decimal separator is always '.'.
                        sb.Append(((float)((this.rnd.NextDouble() * 2d - 1d) * 6000d)).ToString("R", CultureInfo.InvariantCulture));
                    }
                    // A trailing line break is sometimes added, which produces an extra
                    // blank-ending line.
                    if (this.rnd.Next(10) == 0)
                    {
                        sb.Append("  \r\n ");
                    }
                    return sb.ToString();
                default:
                    throw new ArgumentException();
            }
        }

        private enum SerialResponseKind
        {
            Empty = 0,
            Ok,
            Numbers,
            Unknown
        }
    }
}
