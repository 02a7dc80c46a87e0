using System;
using System.Net;

namespace WebLibrary
{
	/// <summary>
	/// Creates the HttpRequest for an http2 or https2 address, once HttpRequest.RegisterPrefixes has registered it.
	/// </summary>
	public class HttpRequestFactory : IWebRequestCreate
	{
		/// <summary>
		/// Returns a new HttpRequest for the URI.
		/// </summary>
		public WebRequest Create(Uri URI)
		{
			return new HttpRequest(URI);
		}
	}
}
