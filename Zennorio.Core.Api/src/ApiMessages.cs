using System;
using Newtonsoft.Json;

namespace Zennorio.Core.Api
{
	/// <summary>
	/// The reply to a failed call: <c>{"error": "message"}</c>.
	/// </summary>
	public class ErrorResponse
	{
		[JsonProperty("error", Required = Required.Always)]
		public string Message { get; set; }
	}

	/// <summary>
	/// The reply to <c>GET /time</c>: <c>{"timestamp": "2024-01-02T03:04:05.678Z"}</c>.
	/// </summary>
	public class TimeResponse
	{
		[JsonProperty("timestamp", Required = Required.Always)]
		public DateTime Timestamp { get; set; }
	}

	/// <summary>
	/// The reply to a call that returns nothing: <c>{}</c>.
	/// </summary>
	public class EmptyRequestResponse
	{
	}
}
