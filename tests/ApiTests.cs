/*
 * Exercises ApiSession against a live ErrorReportServer on loopback and against a canned
 * IHttpClient that returns only a status. Each test instance gets its own free port and its own
 * fresh report directory, and Dispose stops the server and deletes that directory. The tests cover
 * reading the server's time, uploading an error report that arrives as a zip, and how an error
 * reply, or a failing status with no error body, becomes an ApiException.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using Zennorio.Core.Api;
using Zennorio.Core.ErrorReport;

namespace PrivoTo.Tests {
	public class ApiTests : IDisposable {
		private readonly string reportDirectory = Path.Combine(Path.GetTempPath(), "ApiTests_" + Guid.NewGuid().ToString("N"));
		private readonly ErrorReportServer.ErrorReportServer server;

		public ApiTests() {
			// Port 0 lets the operating system choose a free loopback port; the probe is stopped
			// before the server binds that port.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			this.server = new ErrorReportServer.ErrorReportServer(port, this.reportDirectory);
		}

		public void Dispose() {
			this.server.Dispose();
			// The delete is recursive because both the attached file and the zips the server
			// receives are written into this directory.
			Directory.Delete(this.reportDirectory, true);
		}

		private ApiSession NewSession(string baseUrl)
			=> new ApiSession(new DotNetHttpClient { BaseUrl = baseUrl });

		[Fact]
		public async Task GetServerTimeAsyncReturnsTheServersTime() {
			using (var session = this.NewSession(this.server.Url)) {
				var before = DateTime.UtcNow;
				var time = await session.GetServerTimeAsync();
				// Client and server share the machine's clock, so the server's time, in UTC, must
				// fall between the two readings taken around the call.
				Assert.InRange(time.ToUniversalTime(), before, DateTime.UtcNow);
			}
		}

		[Fact]
		public async Task UploadErrorReportArrivesAsAZipOfItsEntries() {
			// One entry comes from a file stream on disk and one from a memory stream, so the
			// upload is checked for both kinds of source.
			var filePath = Path.Combine(this.reportDirectory, "attached.f3d");
			File.WriteAllBytes(filePath, new byte[] { 1, 2, 3 });
			using var project = new ErrorReportProject();
			project.AddEntry("info.txt", new MemoryStream(Encoding.UTF8.GetBytes("Version: 1.0")));
			project.AddEntry("attached.f3d", File.OpenRead(filePath));
			using (var session = this.NewSession(this.server.Url))
				await session.UploadErrorReport(project);
			// Assert.Single requires exactly one zip for the upload, and its entries are checked
			// under the errorReport/ prefix.
			var zipPath = Assert.Single(Directory.GetFiles(this.reportDirectory, "*.zip"));
			using (var zip = ZipFile.OpenRead(zipPath)) {
				using (var reader = new StreamReader(zip.GetEntry("errorReport/info.txt").Open()))
					Assert.Equal("Version: 1.0", reader.ReadToEnd());
				var data = new MemoryStream();
				using (var stream = zip.GetEntry("errorReport/attached.f3d").Open())
					stream.CopyTo(data);
				Assert.Equal(new byte[] { 1, 2, 3 }, data.ToArray());
			}
		}

		[Fact]
		public async Task AnErrorReplyRaisesApiExceptionWithTheServersMessage() {
			// The "/v0" prefix makes the route unknown to the server, whose reply text, kind and
			// 404 status (in ex.Data["statusCode"]) are all carried by the exception.
			using (var session = this.NewSession(this.server.Url + "/v0")) {
				var ex = await Assert.ThrowsAsync<ApiException>(() => session.GetServerTimeAsync());
				Assert.Equal(ApiErrorKind.UnknownServerError, ex.Kind);
				Assert.Equal("Unknown API GET /v0/time!", ex.Message);
				Assert.Equal(HttpStatusCode.NotFound, ex.Data["statusCode"]);
			}
		}

		/// <summary>
		/// Every GET and POST gets 503 with an HTML body, so no error message can be read from the
		/// reply.
		/// </summary>
		private sealed class StatusOnlyClient : IHttpClient {
			public string BaseUrl { get; set; }
			public Task<Tuple<HttpStatusCode, string>> GetAsync(string relativeUrl)
				=> Task.FromResult(Tuple.Create(HttpStatusCode.ServiceUnavailable, "<html>Busy</html>"));
			public Task<Tuple<HttpStatusCode, string>> PostAsync(string relativeUrl, Stream body, string contentType)
				=> this.GetAsync(relativeUrl);
			public void Dispose() { }
		}

		[Fact]
		public async Task ANonOkStatusWithoutErrorBodyRaisesUnknownHttpError() {
			// Unlike the previous test, the body holds no server error, so the kind is
			// UnknownHttpError rather than UnknownServerError.
			using (var session = new ApiSession(new StatusOnlyClient())) {
				var ex = await Assert.ThrowsAsync<ApiException>(() => session.GetServerTimeAsync());
				Assert.Equal(ApiErrorKind.UnknownHttpError, ex.Kind);
			}
		}
	}
}
