using System;
using Assemble.Kraken.Json;

namespace Assemble.Kraken.Json
{
	public class TokenErrorResponse
	{
		public string Error { get; set; }
		public string ErrorDescription { get; set; }
	}
}

namespace Assemble.Kraken.Common.WebApi
{
	/// <summary>
	/// A sign-in that the token service or the login page refused.
	/// </summary>
	public class TokenResponseException : Exception
	{
		public TokenResponseException(TokenErrorResponse error) : base(error?.ErrorDescription ?? error?.Error)
		{
			Error = error;
		}

		public TokenErrorResponse Error { get; }
	}
}
