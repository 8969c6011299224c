using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Zennorio.Core
{
    /// <summary>
    /// One started external process: its standard input is written at the start, every standard output line is
    /// handed on as it comes, and <see cref="Task"/> ends once the process has ended.
    /// </summary>
    public class BackgroundProcess
    {
        /// <summary>
        /// How a run ended; <see cref="Success"/> means it exited with code 0.
        /// </summary>
        public struct EndInfo
        {
            public EndInfo(DateTime time, int exitCode, string standardOutput)
            {
                this.Time = time;
                this.ExitCode = exitCode;
                this.StandardOutput = standardOutput;
            }

            public DateTime Time { get; }
            public int ExitCode { get; }
            public string StandardOutput { get; }
            public bool Success => this.ExitCode == 0;
        }

        /// <summary>
        /// The record of one run, as the project file keeps it.
        /// </summary>
        public struct StartEndInfo
        {
            public StartEndInfo(DateTime start, EndInfo end)
            {
                this.Start = start;
                this.End = end;
            }

            public DateTime Start { get; }
            public EndInfo End { get; }

            public JObject ToJSON(bool includeStandardOutput)
            {
                var json = new JObject(
                    new JProperty("start", this.Start),
                    new JProperty("end", this.End.Time),
                    new JProperty("exitCode", this.End.ExitCode)
                );
                if (includeStandardOutput)
                {
                    json.Add(new JProperty("standardOutput", this.End.StandardOutput));
                }
                return json;
            }

            public static StartEndInfo Parse(JObject json)
            {
                return new StartEndInfo(
                    (DateTime)json["start"],
                    new EndInfo((DateTime)json["end"], (int)json["exitCode"], (string)json["standardOutput"])
                );
            }
        }

        private readonly Process process;
        private readonly DateTime start;
        private readonly StringBuilder standardOutput = new StringBuilder();
        private EndInfo? end;

        private BackgroundProcess(Process process, DateTime start)
        {
            this.process = process;
            this.start = start;
        }

        /// <summary>
        /// Ends when the process has ended and its output has been read.
        /// </summary>
        public Task Task { get; private set; }

        public EndInfo? End
        {
            get { lock (this.standardOutput) return this.end; }
        }

        public StartEndInfo? StartEnd
        {
            get
            {
                var end = this.End;
                return end.HasValue ? new StartEndInfo(this.start, end.Value) : (StartEndInfo?)null;
            }
        }

        /// <summary>
        /// Starts the process and returns once it runs.
        /// </summary>
        public static async Task<BackgroundProcess> StartAsync(string executablePath, bool captureStandardOutput, string workingDirectory, string standardInput, IProgress<string> prog)
        {
            var startInfo = new ProcessStartInfo(executablePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = workingDirectory ?? string.Empty,
                RedirectStandardInput = standardInput != null,
                RedirectStandardOutput = captureStandardOutput,
            };
            var process = new Process { StartInfo = startInfo };
            process.Start();
            var result = new BackgroundProcess(process, DateTime.Now);

            if (standardInput != null)
            {
                await process.StandardInput.WriteAsync(standardInput);
                process.StandardInput.Close();
            }
            result.Task = result.RunAsync(captureStandardOutput, prog);
            return result;
        }

        private async Task RunAsync(bool captureStandardOutput, IProgress<string> prog)
        {
            if (captureStandardOutput)
            {
                string line;
                while ((line = await this.process.StandardOutput.ReadLineAsync()) != null)
                {
                    lock (this.standardOutput) this.standardOutput.AppendLine(line);
                    prog?.Report(line);
                }
            }
            await this.process.WaitForExitAsync();
            lock (this.standardOutput)
            {
                this.end = new EndInfo(DateTime.Now, this.process.ExitCode, this.standardOutput.ToString());
            }
            this.process.Dispose();
        }

        /// <summary>
        /// Ends this process, if it still runs.
        /// </summary>
        public void Kill()
        {
            try
            {
                if (!this.End.HasValue) this.process.Kill(true);
            }
            catch (InvalidOperationException)
            {
                // it has ended meanwhile
            }
        }

        /// <summary>
        /// Ends every running process started from the given file.
        /// </summary>
        public static void Kill(string executablePath)
        {
            var fullPath = Path.GetFullPath(executablePath);
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(fullPath)))
            {
                try
                {
                    if (string.Equals(process.MainModule?.FileName, fullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        process.Kill(true);
                    }
                }
                catch (Exception)
                {
                    // not ours to see, or it has ended meanwhile
                }
                finally
                {
                    process.Dispose();
                }
            }
        }
    }
}
