using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Zennorio.Core.ErrorReport;
using Newtonsoft.Json;

namespace Zennorio.Core.Api
{
	/// <summary>
	/// Manages an API session for communication with our servers.
	/// </summary>
	public class ApiSession : IDisposable
	{
		private readonly IHttpClient httpClient;
		private readonly SemaphoreSlim semaphore;

		/// <summary>
		/// Initializes a new instance of the <see cref="ApiSession"/> class.
		/// </summary>
		/// <param name="client">Http client used to communicate with the backend.</param>
		public ApiSession(IHttpClient client)
		{
			this.httpClient = client ?? throw new ArgumentNullException(nameof(client));
			this.semaphore = new SemaphoreSlim(1, 1);

			// We do this in order to only override the base URL if the user did not set it
			// this allows a developer to test against a different back-end.
			if(string.IsNullOrEmpty(this.httpClient.BaseUrl))
				this.httpClient.BaseUrl = "http://api.service.example:5656";
		}

		#region IDisposable implementation

		/// <inheritdoc/>
		public void Dispose()
		{
			this.httpClient.Dispose();
			this.semaphore.Dispose();
		}

		#endregion


		/// <summary>
		/// Invariant culture keeps the query parameters free of locale-specific digits.
		/// </summary>
		internal static string Convert(int value)
			=> value.ToString(CultureInfo.InvariantCulture);

		private static string GetUrlProtocolParameters()
			=> "protocolMajor=" + Convert(2) + "&protocolMinor=" + Convert(0);

		/// <summary>
		/// A parseable ErrorResponse body is thrown even with a 200 status, so it takes precedence
		/// over the status code check.
		/// </summary>
		private static void CheckError(Tuple<HttpStatusCode, string> tuple)
		{
			var statusCode = tuple.Item1;
			var responseText = tuple.Item2;

			try
			{
				ErrorResponse error;

				try
				{
					error = ApiJson.ParseMessage<ErrorResponse>(responseText);
				}
				catch
				{
					error = null;
				}

				if(error != null)
					throw new ApiException(error);

				if(statusCode != HttpStatusCode.OK)
					throw new ApiException(ApiErrorKind.UnknownHttpError, "Invalid status code!", null);
			}
			catch(Exception ex)
			{
				// Status and raw body are attached to whatever was thrown, then rethrown
				// unchanged.
				ex.Data.Add("statusCode", statusCode);
				ex.Data.Add("responseText", responseText);

				throw;
			}
		}



		/// <summary>
		/// Requests the current time from the server.
		/// </summary>
		/// <returns>The asynchronous task.</returns>
		public async Task<DateTime> GetServerTimeAsync()
		{
			// Acquired outside the try so the finally only releases a slot this call actually
			// holds; the semaphore lets one request through at a time.
			await this.semaphore.WaitAsync();

			try
			{
				var response = await this.httpClient.GetAsync("/time?" + GetUrlProtocolParameters());
				CheckError(response);

				var timeResponse = ApiJson.ParseMessage<TimeResponse>(response.Item2);
				return timeResponse.Timestamp;
			}
			catch (ApiException)
			{
				throw;
			}
			catch (Exception ex)
			{
				var remoteEx = new ApiException(ApiErrorKind.UnknownServerError, "Failed to invoke remote API!", ex);
				ex.Data.Add("api", "/time");

				throw remoteEx;
			}
			finally
			{
				this.semaphore.Release();
			}
		}


		/// <summary>
		/// Uploads the specified error report.
		/// </summary>
		/// <remarks>We do not use Json, because the file can be huge. Hence we send the report as a serialied
		/// ZIP streaam.</remarks>
		/// <param name="project">The report project.</param>
		/// <returns>The asynchronous task.</returns>
		public async Task UploadErrorReport(ErrorReportProject project)
		{
			if(project == null)
				throw new ArgumentNullException(nameof(project));

			if(!project.File.CanSave)
				throw new ArgumentException("Error details not specified!");


			MemoryStorage tempStorage = null;
			
			if(project.File.Storage == null || project.File.Path == null)
			{
				// Store the file in memory (this should never actually happend in an actual release, since project files should be
				// stored onto the disk already).
				tempStorage = new MemoryStorage();
				project.File.Storage = tempStorage;
				project.File.Path = tempStorage.RootDirectory.Combine("tmp.zip", false);
			}
					
			// An already stored file is uploaded as it is, without being saved again.
			if(!project.File.Storage.Exists(project.File.Path))
				project.File.Save();


			// A null tempStorage is allowed here; the in-memory storage is disposed only when this
			// call created it.
			using(tempStorage)
			using(var stream = project.File.Storage.OpenRead(project.File.Path))
			{
				await this.semaphore.WaitAsync();

				try
				{
					var response = await this.httpClient.PostAsync("/addErrorReport?" + GetUrlProtocolParameters(), stream, "application/octet-stream");
					CheckError(response);
					// Parsed only to check that the body is valid; a parse failure surfaces as
					// UnknownServerError.
					ApiJson.ParseMessage<EmptyRequestResponse>(response.Item2);
				}
				catch (ApiException)
				{
					throw;
				}
				catch (Exception ex)
				{
					var remoteEx = new ApiException(ApiErrorKind.UnknownServerError, "Failed to invoke remote API!", ex);
					ex.Data.Add("api", "/addErrorReport");

					throw remoteEx;
				}
				finally
				{
					this.semaphore.Release();
				}
			}
		}
	}
}
