/*
 * Runs one command-and-response exchange over an abstract line-based transport that subclasses
 * supply through WriteLine, ReadLine and ReadAndDiscardAll. Send holds a lock, clears pending
 * input, writes the request, then reads lines into a RawSerialResponse until the command's
 * CheckResponse reports Success or Error. Reads and writes that throw TimeoutException are retried
 * until they succeed or the token is cancelled. Every line sent or received is appended to the
 * project's ReadingLogs.
 */
using ImpedRender.Library.ViewModel;
using System;
using System.Threading;

namespace ImpedRender.Library.SerialCommunication
{
    public abstract class CommunicationBase
    {
        private readonly ProjectViewModel projectVM;

        /// <summary>
        /// Send re-adds this after each line, because ReadLine returns the text without its line
        /// break.
        /// </summary>
        protected const string NewLine = "\r\n";

        protected CommunicationBase(ProjectViewModel projectViewModel)
        {
            this.projectVM = projectViewModel ?? throw new ArgumentNullException(nameof(projectViewModel));
        }

        /// <summary>
        /// Implementations may throw TimeoutException from WriteLine and ReadLine; the callers here
        /// catch it and retry the same call.
        /// </summary>
        protected abstract void WriteLine(string text);
        protected abstract string ReadLine();

        protected abstract void ReadAndDiscardAll();

        /// <summary>
        /// Serializes Send so that replies to different commands cannot interleave. Monitor locks
        /// are reentrant, so the recursive Send inside the lock does not deadlock.
        /// </summary>
        private readonly object syncLock = new object();

        /// <summary>
        /// Returns false only when cancellation is seen before an attempt. With a null token it
        /// retries timeouts with no limit. Exceptions other than TimeoutException propagate to the
        /// caller.
        /// </summary>
        private bool TryWrite(string str, CancellationToken? token)
        {
            do
            {
                if (token?.IsCancellationRequested == true) return false;

                try
                {
                    this.WriteLine(str);

                    this.projectVM.ReadingLogs.AppendLine("serial<<" + str);

                    return true;
                }
                catch (TimeoutException)
                { }
            }
            while (true);
        }

        /// <summary>
        /// Uses the same retry and cancellation rules as TryWrite; line is null only when
        /// cancelled.
        /// </summary>
        private bool TryReadLine(out string line, CancellationToken? token)
        {
            do
            {
                if (token?.IsCancellationRequested == true)
                {
                    line = null;
                    return false;
                }

                try
                {
                    line = this.ReadLine();

                    this.projectVM.ReadingLogs.AppendLine("serial>>" + line);

                    return true;
                }
                catch (TimeoutException)
                { }
            }
            while (true);
        }

        public RawSerialResponse Send(SerialCommand command, CancellationToken? token, out bool cancelled)
        {
            return this.Send(command, token, true, out cancelled);
        }

        /// <summary>
        /// If a received line contains the marker text, the command is sent again once with
        /// repeatOnHardwareReboot false. If the marker appears again, that line alone is parsed and
        /// returned.
        /// </summary>
        private RawSerialResponse Send(SerialCommand command, CancellationToken? token, bool repeatOnHardwareReboot, out bool cancelled)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));

            cancelled = false;

            RawSerialResponse response;
            lock (this.syncLock)
            {
                // Clears unread input first so that leftover lines from an earlier exchange are
                // not taken as this reply.
                this.ReadAndDiscardAll();

                var request = command.RawRequest;

                if (!this.TryWrite(request.ToString(), token))
                {
                    cancelled = true;
                    return RawSerialResponse.Empty;
                }

                response = RawSerialResponse.Empty;

                string line;
                SerialCommand.ResponseReadability end;
                do
                {
                    if (!this.TryReadLine(out line, token))
                    {
                        cancelled = true;
                        // On cancellation the response keeps whatever lines were read so far, and
                        // cancelled is true.
                        break;
                    }

                    if (line.IndexOf("GeoPic-32", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        if (repeatOnHardwareReboot)
                        {
                            response = Send(command, token, false, out cancelled);
                        }
                        else
                        {
                            response = RawSerialResponse.Parse(line);
                        }

                        break;
                    }
                    else
                    {
                        // Each line is accumulated with its line break restored, and the whole
                        // reply so far is re-checked. For example, a reply split over two lines
                        // reaches CheckResponse only once both lines have been appended.
                        response = response.AppendAndParse(line + NewLine);
                        end = command.CheckResponse(response);

                        if (end == SerialCommand.ResponseReadability.WaitForMore) continue;

                        // Any readability value other than WaitForMore, Success or Error is
                        // treated as a programming error.
                        if (end != SerialCommand.ResponseReadability.Success && end != SerialCommand.ResponseReadability.Error) throw new NotImplementedException($"Unknown {nameof(SerialCommand.ResponseReadability)} value: {end}!");
                        break;
                    }
                }
                while (true);
            }
            return response;
        }
    }
}
