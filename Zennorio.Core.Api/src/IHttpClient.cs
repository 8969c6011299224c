using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Zennorio.Core.Api
{
	/// <summary>
	/// The HTTP transport of an <see cref="ApiSession"/>: returns the status and the body of every reply, never throws on a non-2xx status.
	/// </summary>
	public interface IHttpClient : IDisposable
	{
		/// <summary>
		/// Gets or sets the address that relative URLs are appended to.
		/// </summary>
		string BaseUrl { get; set; }

		Task<Tuple<HttpStatusCode, string>> GetAsync(string relativeUrl);

		Task<Tuple<HttpStatusCode, string>> PostAsync(string relativeUrl, Stream body, string contentType);
	}
}
