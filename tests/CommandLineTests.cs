using System.Collections.Generic;
using CommandLine;
using Xunit;

namespace PrivoTo.Tests {
	public class CommandLineTests {
		/// <summary>
		/// The arguments the scheduler starts PrivoTo.exe with, split as Environment.GetCommandLineArgs
		/// gives them (the program's path first); --VirtualDevice, read by MeasurementViewModel, may stand among them.
		/// </summary>
		[Fact]
		public void TheSchedulersArgumentsReadAsInputOutputAndReadSaveExit() {
			var scheduler = new[] { @"C:\PrivoTo\PrivoTo.exe", @"C:\data\in.fae", "--output", @"C:\data\out 2026-01-02 03_04.fae", "--command", "ReadSaveExit" };
			var withVirtualDevice = new[] { @"C:\PrivoTo\PrivoTo.exe", @"C:\data\in.fae", "--VirtualDevice", "--output", @"C:\data\out 2026-01-02 03_04.fae", "--command", "ReadSaveExit" };
			foreach (var args in new[] { scheduler, withVirtualDevice }) {
				var commandLine = LayoutRender.WindowsDX.CommandLine.Parse(out List<Error> errors, args);

				Assert.Empty(errors);
				Assert.Equal(@"C:\data\in.fae", commandLine.InputFilePath);
				Assert.Equal(@"C:\data\out 2026-01-02 03_04.fae", commandLine.OutputFilePath);
				Assert.Equal(LayoutRender.WindowsDX.CommandLine.BasicOperations.ReadSaveExit, commandLine.Command);
			}
		}

		/// <summary>
		/// Without --command the program starts as before; a command it does not know is a parse error, and
		/// the program then starts normally too.
		/// </summary>
		[Fact]
		public void WithoutACommandOrWithAnUnknownOneNothingRunsUnattended() {
			var plain = LayoutRender.WindowsDX.CommandLine.Parse(out _, new[] { @"C:\PrivoTo\PrivoTo.exe", @"C:\data\in.fae", "--VirtualDevice" });
			Assert.Equal(@"C:\data\in.fae", plain.InputFilePath);
			Assert.Equal(LayoutRender.WindowsDX.CommandLine.BasicOperations.None, plain.Command);

			Assert.Null(LayoutRender.WindowsDX.CommandLine.Parse(out List<Error> errors, new[] { @"C:\PrivoTo\PrivoTo.exe", "--command", "ReadAndPray" }));
			Assert.NotEmpty(errors);
		}
	}
}
