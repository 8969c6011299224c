/*
 * Checks that the scheduler assembly's WPF resources hold the compiled main window at their root,
 * where App's StartupUri looks.
 */
using System.Collections;
using System.Linq;
using System.Resources;
using Xunit;

namespace PrivoTo.Tests {
	public class SchedulerStartupTests {
		[Fact]
		public void StartupPageIsWhereAppStartupUriLooks() {
			var assembly = typeof(PrivoTo.Scheduler.Timer).Assembly;
			// Resource keys in g.resources are lower-case, hence "mainwindow.baml".
			using (var reader = new ResourceReader(assembly.GetManifestResourceStream("PrivoToScheduler.g.resources"))) {
				// App.xaml's StartupUri="MainWindow.xaml" resolves against the assembly's root.
				Assert.Contains("mainwindow.baml", reader.Cast<DictionaryEntry>().Select(entry => (string)entry.Key));
			}
		}
	}
}
