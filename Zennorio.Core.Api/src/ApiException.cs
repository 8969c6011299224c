using System;

namespace Zennorio.Core.Api
{
	public enum ApiErrorKind
	{
		/// <summary>The server answered with a status other than OK and no error message.</summary>
		UnknownHttpError,

		/// <summary>The server reported an error, or its reply could not be had or read.</summary>
		UnknownServerError,
	}

	/// <summary>
	/// A failed API call.
	/// </summary>
	public class ApiException : Exception
	{
		public ApiException(ErrorResponse error)
			: base(error.Message)
		{
			this.Kind = ApiErrorKind.UnknownServerError;
		}

		public ApiException(ApiErrorKind kind, string message, Exception inner)
			: base(message, inner)
		{
			this.Kind = kind;
		}

		public ApiErrorKind Kind { get; }
	}
}
