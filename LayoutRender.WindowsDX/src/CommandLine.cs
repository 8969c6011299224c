/*
 * Turns the process command line into an options object with the CommandLine library, which fills
 * the positional values and named options from their attributes. Parse returns the filled object
 * on success, or null with the library's errors put in the out list.
 */
using CommandLine;
using CommandLine.Text;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LayoutRender.WindowsDX
{
    public class CommandLine
    {
        public enum BasicOperations
        {
            None,
            ReadSaveExit
        }
        /// <summary>
        /// Position 0 takes the executable path, because Environment.GetCommandLineArgs puts it
        /// first.
        /// </summary>
        [Value(0, Required = true)]
        public string ExecutableFilePath { get; set; }
        [Value(1, Required = false)]
        public string InputFilePath { get; set; }

        [Option(
            "output",
            Default = null,
            Required = false,
            HelpText = "The file path to save to. Note that you need to use a separate " +
                "command that performs the actual saving."
        )]
        public string OutputFilePath { get; set; }

        [Option(
            "command",
            Default = BasicOperations.None,
            Required = false,
            HelpText = "The operation to perform once the application has started, and the project "+
                "(if one was specified) was loaded."
        )]
        public CommandLine.BasicOperations Command { get; set; }

        public static CommandLine Parse(out List<Error> parsingErrors, string[] args = null)
        {
            using (Parser parser = new Parser(settings =>
            {
                settings.AutoVersion = false;
                // --VirtualDevice is read by MeasurementViewModel itself, so unknown options are no error.
                settings.IgnoreUnknownArguments = true;
                // A fixed culture keeps value parsing independent of the machine's regional
                // settings.
                settings.ParsingCulture = CultureInfo.GetCultureInfo("en-US");
            }))
            {
                // The local list exists because an out parameter cannot be captured by the lambda
                // below, so the lambda fills this list instead.
                List<Error> errorList = new List<Error>();
                parsingErrors = errorList;
                return parser.ParseArguments<CommandLine>(args ?? Environment.GetCommandLineArgs()).MapResult(
                        (CommandLine result) => result,
                        (IEnumerable<Error> errors) =>
                        {
                            errorList.AddRange(errors);
                            // Null means parsing failed, so callers must check parsingErrors.
                            return null;
                        }
                    );
            }
        }

    }
}
