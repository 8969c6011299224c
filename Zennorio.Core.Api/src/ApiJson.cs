using Newtonsoft.Json;

namespace Zennorio.Core.Api
{
	/// <summary>
	/// Reads the JSON messages of the API.
	/// </summary>
	public static class ApiJson
	{
		/// <summary>
		/// Parses a message of type <typeparamref name="T"/>; null for an empty body, and throws for a body that lacks a required member of <typeparamref name="T"/>.
		/// </summary>
		public static T ParseMessage<T>(string json) where T : class
			=> JsonConvert.DeserializeObject<T>(json);
	}
}
