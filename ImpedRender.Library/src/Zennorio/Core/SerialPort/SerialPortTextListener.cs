/*
 * Runs a long-lived background task that opens a port of type TSerialPort, reads characters into a
 * line buffer and passes each complete line to a text parser. Progress and failures are reflected
 * in Status and LastError. BeginOpen sets up the cancellation source, parameters, buffer and
 * parser, then starts Worker; BeginClose records how to close and cancels it. Worker reopens the
 * port whenever it is not open and drains buffered lines before reading more. After cancellation
 * it releases the port, parser and token source as requested, then sets Closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Zennorio.Core.SerialPort
{
    public class SerialPortTextListener<TSerialPort> : SerialPortHandlerBase where TSerialPort : class, ITextSerialPortReader, new()
    {
        /// <summary>
        /// Accumulates characters read from the port and splits off lines at the configured
        /// terminator; a returned line never includes its terminator. It has no locking of its own,
        /// and in this class only the worker thread uses it after BeginOpen creates it.
        /// </summary>
        public class TextBuffer
        {
            private readonly StringBuilder buffer;
            private readonly LineTerminator newLine;

            public TextBuffer(LineTerminator lineTerminator)
            {
                // Rejects integers cast to the enum that are not defined. For such a value,
                // TryRemoveLine's switch would match no case and never find a line.
                if (!System.Enum.IsDefined(typeof(LineTerminator), lineTerminator))
                {
                    throw new System.ArgumentException(string.Format("Invalid line terminator: {0}!", lineTerminator));
                }
                this.buffer = new StringBuilder();
                this.newLine = lineTerminator;
            }

            private static char[] LineTerminatorChars = new char[] { '\r', '\n' };
            private int IndexOf(char ch, int startIndex = 0)
            {
                for (int i = startIndex; i < buffer.Length; ++i)
                {
                    if (buffer[i] == ch) return i;
                }
                return -1;
            }
            private int IndexOf(string str)
            {
                if (string.IsNullOrEmpty(str)) throw new ArgumentException(nameof(str));
                // Scans the positions of the first character and compares the remaining characters
                // at each. Example: searching "\r\n" in "ab\r\r\n" fails at the \r at 2 and
                // matches at 3, returning 3.
                for (int i = IndexOf(str[0]); (i >= 0) && (i < buffer.Length); i = IndexOf(str[0], i + 1))
                {
                    // A candidate this close to the end cannot hold the whole string, and every
                    // later candidate is closer still, so the search stops.
                    if (i + str.Length > buffer.Length) break;
                    bool found = true;
                    for (int j = 1; j < str.Length; ++j)
                    {
                        if (buffer[i + j] != str[j]) { found = false; break; }
                    }
                    if (found) return i;
                }
                return -1;
            }
            /// <summary>
            /// Finds the first run of CR and LF characters in any mix or order. For example,
            /// "ab\r\n\ncd" gives start 2 and count 3; with no such characters, both stay -1. A run
            /// that reaches the end of the buffer is returned as it stands, even if more terminator
            /// characters are still to arrive.
            /// </summary>
            private void FindConsecutiveLineTerminatorChars(out int startIndex, out int count)
            {
                startIndex = -1;
                count = -1;
                for (int i = 0; i < buffer.Length; i++)
                {
                    bool isLineTerminatorChar = false;
                    for (int j = 0; j < LineTerminatorChars.Length; ++j)
                    {
                        if (buffer[i] == LineTerminatorChars[j]) { isLineTerminatorChar = true; break; }
                    }
                    if (isLineTerminatorChar)
                    {
                        if (count == -1)
                        {
                            startIndex = i;
                            count = 1;
                        }
                        else
                        {
                            ++count;
                        }
                    }
                    else if (count != -1)
                    {
                        return;
                    }
                }
            }

            public void Append(string str)
            {
                buffer.Append(str);
            }
            /// <summary>
            /// StringBuilder copies the slice, so the caller can reuse its array for the next read.
            /// </summary>
            public void Append(char[] buffer, int startIndex, int count)
            {
                this.buffer.Append(buffer, startIndex, count);
            }

            /// <summary>
            /// Removes the first complete line and its terminator from the front of the buffer, or
            /// returns false with a null line when no terminator is found.
            /// </summary>
            public bool TryRemoveLine(out string line)
            {
                int newLinePos = -1;
                int newLineLength = -1;

                switch (newLine)
                {
                    case LineTerminator.LF:
                        newLinePos = IndexOf('\n');
                        newLineLength = 1;
                        break;
                    case LineTerminator.CR:
                        newLinePos = IndexOf('\r');
                        newLineLength = 1;
                        break;
                    case LineTerminator.CRLF:
                        newLinePos = IndexOf("\r\n");
                        newLineLength = 2;
                        break;
                    case LineTerminator.LFCR:
                        newLinePos = IndexOf("\n\r");
                        newLineLength = 2;
                        break;
                    case LineTerminator.Any:
                        FindConsecutiveLineTerminatorChars(out newLinePos, out newLineLength);
                        // A run at the front is the rest of a terminator split across two reads,
                        // so it ends no line.
                        if (newLinePos == 0)
                        {
                            buffer.Remove(0, newLineLength);
                            // Searches again after the leading run is dropped. Example:
                            // "\nabc\r\n" becomes "abc\r\n", giving start 3 and count 2, so the
                            // line is "abc".
                            FindConsecutiveLineTerminatorChars(out newLinePos, out newLineLength);
                        }
                        break;
                }

                if (newLinePos != -1)
                {
                    // Example with CRLF and buffer "12mm\r\nXY": the position is 4, the line is
                    // "12mm", and "XY" stays for the next call.
                    line = buffer.ToString(0, newLinePos);
                    buffer.Remove(0, newLinePos + newLineLength);
                    return true;
                }
                else
                {
                    line = null;
                    return false;
                }
            }
        }



        /// <summary>
        /// Lets a caller share an existing event hub; the public constructor gives each listener
        /// its own hub.
        /// </summary>
        internal SerialPortTextListener(IUIThreadHandler uiHandler, DataReceivedEventHub eventHub) : base(uiHandler, eventHub)
        {
        }

        public SerialPortTextListener(IUIThreadHandler uiHandler) : base(uiHandler)
        {
        }

        /// <summary>
        /// Only requests shutdown and does not wait for it. Worker notices the cancellation at the
        /// top of its loop and releases resources afterwards.
        /// </summary>
        public override void BeginClose(CloseReason closeReason, bool disposeSerialPort, bool disposeParser)
        {
            if (!System.Enum.IsDefined(typeof(CloseReason), closeReason))
            {
                throw new ArgumentOutOfRangeException(nameof(closeReason), closeReason, "Unknown CloseReason!");
            }

            // None is rejected as well, so a requested close never stores None as the reason.
            if (closeReason == CloseReason.None)
            {
                throw new ArgumentOutOfRangeException(nameof(closeReason));
            }

            // Taking the same lock as BeginOpen keeps the close flags and the cancellation from
            // interleaving with a start.
            lock (readingBuffer)
            {
                if (Status != SerialPortStatus.Closed)
                {
                    // A null or already cancelled source means no run is active or a close is
                    // already under way. In that case a second call is ignored and the first
                    // call's reason and disposal flags stay.
                    if (!(cts?.IsCancellationRequested ?? true))
                    {
                        this.CloseReason = closeReason;
                        this.disposeSerialPort = disposeSerialPort;
                        this.disposeParser = disposeParser;
                        cts.Cancel();
                    }
                }
            }
        }


        /// <summary>
        /// Body of the background task. The loop checks cancellation only at its top, so a pending
        /// Read finishes first, while the delay waits use the token's wait handle and are cut short
        /// by a close.
        /// </summary>
        private void Worker()
        {
            try
            {

                while (!cts.IsCancellationRequested)
                {
                    // begin open serial port
                    if (!(SerialPort?.IsOpen ?? false))
                    {
                        try
                        {
                            // After a successful open the loop restarts, so the cancellation check
                            // runs again before any read.
                            OpenNewSerialPort();
                            continue;
                        }
                        catch (Exception ex)
                        {
                            LastError = "Failed to open serial port (" + serialPortParameters.PortName + ")!" + "\n\n" + ex.ToString();
                            Status = SerialPortStatus.SerialError;
                            // Waits ReopenDelay milliseconds before the next open attempt; a close
                            // request ends the wait early.
                            cts.Token.WaitHandle.WaitOne(SerialPortParameters.ReopenDelay);
                        }
                        continue;
                    }



                    // attempt to read line
                    if (accumulatedBuffer.TryRemoveLine(out string line))
                    {
                        try
                        {
                            // Lines already buffered are parsed before any new read, so a read
                            // holding several lines yields them one per loop pass.
                            ParseResult parseResult = Parser.OnLineRead(line);

                            switch (parseResult)
                            {
                                case ParseResult.Success:
                                    Status = SerialPortStatus.DataParsed;
                                    break;
                                case ParseResult.Error:
                                    LastError = "The parser reported that it failed to parse this line:" + line;
                                    Status = SerialPortStatus.ParserError;
                                    break;
                                // Inconclusive leaves Status unchanged.
                                case ParseResult.Inconclusive:
                                    break;
                                default:
                                    LastError = string.Format("The parser returned an invalid parsing result ({0})!", parseResult);
                                    Status = SerialPortStatus.ParserError;
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A throwing parser does not stop the loop: the line is dropped and
                            // the next one is tried.
                            LastError = "Parser exception (parsing line \"" + line + "\")!" + "\n\n" + ex.ToString();
                            Status = SerialPortStatus.ParserError;
                        }

                        continue;
                    }

                    // attempt to read buffer
                    try
                    {
                        // Read blocks for at most the ReadTimeout given to Open. The count it
                        // returns limits what is appended, so unused parts of the array are
                        // ignored.
                        int readCount = SerialPort.Read(readingBuffer, 0, readingBuffer.Length);
                        accumulatedBuffer.Append(readingBuffer, 0, readCount);
                    }
                    catch (TimeoutException)
                    {
                        try
                        {
                            // A timeout is the normal idle case: the parser is told, Status is
                            // left as it is, and the loop continues at once.
                            Parser.OnTimeout();
                        }
                        catch (Exception ex)
                        {
                            LastError = "Parser exception (handling timeout)!" + "\n\n" + ex.ToString();
                            Status = SerialPortStatus.ParserError;
                        }
                    }
                    catch (Exception ex)
                    {
                        LastError = "Failed to read characters from serial port (" + serialPortParameters.PortName + ")!" + "\n\n" + ex.ToString();
                        Status = SerialPortStatus.SerialError;
                        // The port object is kept. If it has closed, the next pass sees IsOpen
                        // false and opens a new one.
                        cts.Token.WaitHandle.WaitOne(SerialPortParameters.SerialErrorDelay);
                    }
                }

                Status = SerialPortStatus.Closing;

                // release resources
                List<Exception> disposalExceptions = new List<Exception>();
                // Each property is cleared before its object is disposed. Every release adds its
                // exception to the list instead of throwing, so one failed disposal does not skip
                // the rest.
                if (this.disposeSerialPort)
                {
                    ITextSerialPortReader tmpRef = this.SerialPort;
                    this.SerialPort = null;
                    ReleaseField(ref tmpRef, disposalExceptions);
                }
                try
                {
                    // OnClosed runs whether or not the parser is disposed; in TextParserBase it
                    // drops all data subscribers.
                    Parser.OnClosed();
                }
                catch (Exception ex)
                {
                    disposalExceptions.Add(ex);
                }
                if (this.disposeParser)
                {
                    ISerialPortTextParser tmpRef = this.Parser;
                    this.Parser = null;
                    ReleaseField(ref tmpRef, disposalExceptions);
                }
                // The token source is released last and cts becomes null, which lets BeginClose
                // ignore late calls and a later BeginOpen create a new source.
                ReleaseField(ref cts, disposalExceptions);

                if (disposalExceptions.Count != 0)
                {
                    LastError = "Error(s) occurred while releasing resources!" + "\n\n" + string.Join("\n\n", disposalExceptions.Select(ex => ex.ToString()).ToArray());
                }

                // wait until all data received for this instance is processed,
                // then clear data received events of related objects
                Status = SerialPortStatus.Closed;

                CoreExtensions.Wait(uiHandler);

                // Subscribers are cleared only after the Closed notification has been raised.
                base.ClearPropertyChanged();
            }
            catch (Exception ex)
            {
                // Unexpected exception happened, something's probably wrong with the code, so it needs to be debugged.
                if (Debugger.IsAttached) Debugger.Break();

                // Status steps through SerialError, Closing and Closed in turn, so observers see
                // each step, and the listener ends Closed, where BeginOpen accepts it again.
                LastError = "Unexpected error!" + "\n\n" + ex.ToString();
                Status = SerialPortStatus.SerialError;
                Status = SerialPortStatus.Closing;
                Status = SerialPortStatus.Closed;
            }
        }

        /// <summary>
        /// Disposes any previous port, then creates, subscribes and opens a new one. The property
        /// is set only after Open succeeds. On failure the new instance is disposed and the
        /// exception is rethrown to Worker, which records it and retries.
        /// </summary>
        private void OpenNewSerialPort()
        {
            ITextSerialPortReader prevSerialPort = this.SerialPort;
            if (prevSerialPort != null)
            {
                Status = SerialPortStatus.Closing;
                this.SerialPort = null;
                ReleaseField(ref prevSerialPort);
            }

            Status = SerialPortStatus.Opening;

            ITextSerialPortReader serialPort = null;
            try
            {
                serialPort = new TSerialPort();
                // Subscribed before Open, so the port's own Opening and Open notifications flow
                // into Status.
                serialPort.StatusChanged += OnSerialPort_StatusChanged;
                serialPort.Open(serialPortParameters);
                this.SerialPort = serialPort;
            }
            catch
            {
                this.SerialPort = null;
                ReleaseField(ref serialPort);
                throw;
            }
        }

        /// <summary>
        /// Disposes the object when it is IDisposable and always nulls the caller's variable.
        /// Exceptions go into the list when one is given and are otherwise dropped.
        /// </summary>
        private static void ReleaseField<T>(ref T field, List<Exception> disposalExceptions = null) where T : class
        {
            try
            {
                (field as System.IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                disposalExceptions?.Add(ex);
            }
            finally
            {
                field = null;
            }
        }

        private void OnSerialPort_StatusChanged(SerialPortStatus newStatus)
        {
            Status = newStatus;
        }

        public new ITextSerialPortReader SerialPort
        {
            // Values are stored through the base property, so the getter casts them back to the
            // reader type.
            get => (ITextSerialPortReader)base.SerialPort;
            protected set => base.SerialPort = value;
        }

        public ISerialPortTextParser Parser
        {
            get => Interlocked.CompareExchange(ref parser, null, null);
            protected set
            {
                var prevValue = Interlocked.Exchange(ref parser, value);
                // Only on an actual change does the hub drop the previous parser's events and take
                // the new parser's.
                if (!ReferenceEquals(prevValue, value))
                {
                    DataReceived.Remove(prevValue);
                    DataReceived.Add(value);
                    base.RaisePropertyChanged(nameof(Parser));
                }
            }
        }

        private SerialPortParameters serialPortParameters;
        private ISerialPortTextParser parser; // can be interlocked compared

        private CancellationTokenSource cts;
        private Task workerTask;


        /// <summary>
        /// Also serves as the lock object for BeginOpen and BeginClose. Each read takes at most
        /// 1024 characters.
        /// </summary>
        private readonly char[] readingBuffer = new char[1024];
        private TextBuffer accumulatedBuffer;

        /// <summary>
        /// Set by BeginClose and read by Worker after its loop ends.
        /// </summary>
        private bool disposeSerialPort;
        private bool disposeParser;

        public override Task BackgroundTask => workerTask;

        /// <summary>
        /// Valid only from Closed, so a listener that Worker has fully closed can be opened again.
        /// </summary>
        public void BeginOpen(SerialPortParameters parameters, ISerialPortTextParser serialPortParser)
        {
            if (string.IsNullOrWhiteSpace(parameters.PortName)) throw new ArgumentException("Invalid argument: $PortName==\"" + parameters.PortName + "\"");
            if (serialPortParser == null) throw new ArgumentNullException(nameof(serialPortParser));

            lock (readingBuffer)
            {
                if (Status != SerialPortStatus.Closed)
                {
                    throw new InvalidOperationException("Serial port already open (or currently in the process of being opened or closed)!");
                }

                // Status leaves Closed inside the lock, so a concurrent second BeginOpen sees the
                // change and throws.
                Status = SerialPortStatus.Opening;
                cts = new CancellationTokenSource();
                serialPortParameters = parameters;
                accumulatedBuffer = new TextBuffer(parameters.NewLine);
                this.Parser = serialPortParser;

                // LongRunning asks the scheduler for a dedicated thread, because Worker blocks on
                // reads for the listener's whole run.
                workerTask = Task.Factory.StartNew(Worker, TaskCreationOptions.LongRunning);
            }
        }
    }
}
