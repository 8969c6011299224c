/*
 * Sends GET and POST requests to BaseUrl plus a relative path through one shared HttpClient. Each
 * call returns the response's status code together with its body read as a string, whatever the
 * status.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Zennorio.Core.Api
{
	/// <summary>
	/// An <see cref="IHttpClient"/> over <see cref="System.Net.Http.HttpClient"/>.
	/// </summary>
	public class DotNetHttpClient : IHttpClient
	{
		private readonly HttpClient client = new HttpClient();

		/// <inheritdoc/>
		public string BaseUrl { get; set; }

		/// <summary>
		/// Trailing slashes of BaseUrl are dropped, so a base ending in "/api/" and "/time" give
		/// ".../api/time"; relativeUrl therefore has to start with a slash.
		/// </summary>
		private string ToUrl(string relativeUrl)
			=> this.BaseUrl.TrimEnd('/') + relativeUrl;

		private static async Task<Tuple<HttpStatusCode, string>> ToTuple(HttpResponseMessage response)
		{
			// The response is disposed once its body has been read.
			using(response)
				return Tuple.Create(response.StatusCode, await response.Content.ReadAsStringAsync());
		}

		/// <inheritdoc/>
		public async Task<Tuple<HttpStatusCode, string>> GetAsync(string relativeUrl)
			=> await ToTuple(await this.client.GetAsync(this.ToUrl(relativeUrl)));

		/// <inheritdoc/>
		public async Task<Tuple<HttpStatusCode, string>> PostAsync(string relativeUrl, Stream body, string contentType)
		{
			using(var content = new StreamContent(body))
			{
				content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
				return await ToTuple(await this.client.PostAsync(this.ToUrl(relativeUrl), content));
			}
		}

		/// <inheritdoc/>
		public void Dispose()
			=> this.client.Dispose();
	}
}
