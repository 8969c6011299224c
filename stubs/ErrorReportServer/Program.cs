// Stands in for the maker's API server (see ErrorReportServer.cs): starts it on 127.0.0.1 until Enter is pressed
// or the process is ended.
// Usage: ErrorReportServer [port, default 5656] [report folder, default ./errorReports]
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace ErrorReportServer
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			var port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 5656;
			var directory = Path.GetFullPath(args.Length > 1 ? args[1] : "errorReports");

			using(var server = new ErrorReportServer(port, directory))
			{
				Console.WriteLine("Listening at " + server.Url + ", storing reports in " + directory);

				if(Console.IsInputRedirected)
					Thread.Sleep(Timeout.Infinite);
				else
					Console.ReadLine();
			}
		}
	}
}
