// Stands in for the maker's API server that Zennorio.Core.Api.ApiSession calls (GET /time, POST /addErrorReport),
// on loopback. It speaks the JSON of 007's ApiMessages.cs: {"timestamp": ...}, {} and {"error": "message"}.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace ErrorReportServer
{
	public class ErrorReportServer : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly string reportDirectory;

		/// <summary>
		/// Starts answering at http://127.0.0.1:<paramref name="port"/>/ and stores uploaded reports in <paramref name="reportDirectory"/>.
		/// </summary>
		public ErrorReportServer(int port, string reportDirectory)
		{
			this.reportDirectory = reportDirectory;
			Directory.CreateDirectory(reportDirectory);
			this.listener.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
			this.listener.Start();
			this.Url = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);
			Task.Run(this.ListenAsync);
		}

		public string Url { get; }

		private async Task ListenAsync()
		{
			while(this.listener.IsListening)
			{
				HttpListenerContext context;

				try
				{
					context = await this.listener.GetContextAsync();
				}
				catch(Exception) when(!this.listener.IsListening)
				{
					return;
				}

				try
				{
					this.Answer(context);
				}
				catch(Exception ex)
				{
					Console.Error.WriteLine(ex);
					context.Response.Abort();
				}
			}
		}

		private void Answer(HttpListenerContext context)
		{
			var request = context.Request;
			var query = request.QueryString;

			if(query["protocolMajor"] != "2" || query["protocolMinor"] != "0")
				Reply(context, HttpStatusCode.BadRequest, Error("Unknown protocol version " + query["protocolMajor"] + "." + query["protocolMinor"] + "!"));
			else if(request.HttpMethod == "GET" && request.Url.AbsolutePath == "/time")
				Reply(context, HttpStatusCode.OK, "{\"timestamp\":\"" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + "\"}");
			else if(request.HttpMethod == "POST" && request.Url.AbsolutePath == "/addErrorReport")
			{
				var buffer = new MemoryStream();
				request.InputStream.CopyTo(buffer);

				if(buffer.Length == 0)
					Reply(context, HttpStatusCode.BadRequest, Error("No error report sent!"));
				else
				{
					var path = Path.Combine(this.reportDirectory, DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N") + ".zip");
					File.WriteAllBytes(path, buffer.ToArray());
					Console.WriteLine("Stored " + path);
					Reply(context, HttpStatusCode.OK, "{}");
				}
			}
			else
				Reply(context, HttpStatusCode.NotFound, Error("Unknown API " + request.HttpMethod + " " + request.Url.AbsolutePath + "!"));
		}

		private static string Error(string message)
		{
			var escaped = new StringBuilder();

			foreach(var c in message)
			{
				if(c == '"' || c == '\\')
					escaped.Append('\\').Append(c);
				else if(c < ' ')
					escaped.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
				else
					escaped.Append(c);
			}

			return "{\"error\":\"" + escaped + "\"}";
		}

		private static void Reply(HttpListenerContext context, HttpStatusCode status, string json)
		{
			var bytes = Encoding.UTF8.GetBytes(json);
			context.Response.StatusCode = (int)status;
			context.Response.ContentType = "application/json; charset=utf-8";
			context.Response.ContentLength64 = bytes.Length;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		public void Dispose()
			=> this.listener.Close();
	}
}
