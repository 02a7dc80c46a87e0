using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using SSLClient;

namespace WebLibrary
{
	/// <summary>
	/// A request for information from an URL via http/https.
	/// </summary>
	public class HttpRequest : WebRequest
	{
		#region Class members

		private string method = "GET";
		private Uri uri;
		private WebHeaderCollection headers = new WebHeaderCollection();
		private MemoryStream requeststream = new MemoryStream();
		private bool allowautoredirect = true;
		private ICredentials credentials;
		private bool ifpreauthenticate;
		private IWebProxy proxy;
		private int timeout;
		private bool ifusinghttpproxy;
		private HttpResponse response;
		private Exception getresponseexception;

		#endregion

		#region Constructors and destructor

		/// <summary>
		/// For internal use only.
		/// </summary>
		internal HttpRequest(Uri URI)
		{
			uri = URI;
			ContentLength = -1;
		}

		#endregion

		#region Virtual property overrides

		/// <summary>
		/// The HTTP method to be used - for example, "GET" or "POST". Only the methods defined to be including with the request can be used for the parameter.
		/// </summary>
		public override string Method
		{
			get
			{
				return method;
			}
			set
			{
				method = value;
			}
		}

		/// <summary>
		/// An URI containing the URI of the Internet resource associated with the request.
		/// </summary>
		public override Uri RequestUri
		{
			get
			{
				return uri;
			}
		}

		/// <summary>
		/// A WebHeaderCollection containing name/value pairs associated with this request.
		/// </summary>
		public override WebHeaderCollection Headers
		{
			get
			{
				return headers;
			}
			set
			{
				headers = value;
			}
		}

		/// <summary>
		/// Supplies credentials for requests that require authentication.
		/// </summary>
		public override ICredentials Credentials
		{
			get
			{
				return credentials;
			}
			set
			{
				credentials = value;
			}
		}

		/// <summary>
		/// Indicates whether to preauthenticate the request.
		/// </summary>
		public override bool PreAuthenticate
		{
			get
			{
				return ifpreauthenticate;
			}
			set
			{
				ifpreauthenticate = value;
			}
		}

		/// <summary>
		/// The proxy used to access the Internet resource.
		/// </summary>
		public override IWebProxy Proxy
		{
			get
			{
				return proxy;
			}
			set
			{
				proxy = value;
			}
		}

		/// <summary>
		/// The timeout used for the connection.
		/// </summary>
		public override int Timeout
		{
			get
			{
				return timeout;
			}
			set
			{
				timeout = value;
			}
		}

		#endregion

		#region Special HTTP headers

		/// <summary>
		/// Directly defines the Accept header.
		/// </summary>
		public string Accept
		{
			get
			{
				return headers["Accept"];
			}
			set
			{
				if (value != null)
				{
					headers["Accept"] = value;
				}
				else
				{
					headers.Remove("Accept");
				}
			}
		}

		/// <summary>
		/// Directly defines the Referer header.
		/// </summary>
		public string Referer
		{
			get
			{
				return headers["Referer"];
			}
			set
			{
				if (value != null)
				{
					headers["Referer"] = value;
				}
				else
				{
					headers.Remove("Referer");
				}
			}
		}

		/// <summary>
		/// Directly defines the Accept-Language header.
		/// </summary>
		public string AcceptLanguage
		{
			get
			{
				return headers["Accept-Language"];
			}
			set
			{
				if (value != null)
				{
					headers["Accept-Language"] = value;
				}
				else
				{
					headers.Remove("Accept-Language");
				}
			}
		}

		/// <summary>
		/// Directly defines the content-type header.
		/// </summary>
		public override string ContentType
		{
			get
			{
				return headers["Content-Type"];
			}
			set
			{
				if (value != null)
				{
					headers["Content-Type"] = value;
				}
				else
				{
					headers.Remove("Content-Type");
				}
			}
		}

		/// <summary>
		/// Directly defines the Accept-Encoding header.
		/// </summary>
		public string AcceptEncoding
		{
			get
			{
				return headers["Accept-Encoding"];
			}
			set
			{
				if (value != null)
				{
					headers["Accept-Encoding"] = value;
				}
				else
				{
					headers.Remove("Accept-Encoding");
				}
			}
		}

		/// <summary>
		/// Directly defines the User-Agent header.
		/// </summary>
		public string UserAgent
		{
			get
			{
				return headers["User-Agent"];
			}
			set
			{
				if (value != null)
				{
					headers["User-Agent"] = value;
				}
				else
				{
					headers.Remove("User-Agent");
				}
			}
		}

		/// <summary>
		/// Indicates the content length. When the POST method is used, use this parameter to specify the length of the posted data.
		/// </summary>
		public override long ContentLength
		{
			get
			{
				if (headers["Content-Length"] != null)
				{
					// This throws if the header holds a value outside the int range or one that is
					// not numeric.
					return int.Parse(headers["Content-Length"]);
				}
				else
				{
					return -1;
				}
			}
			set
			{
				// Assigning -1 removes the header, which is what the constructor relies on to
				// start with no Content-Length.
				if (value != -1)
				{
					headers["Content-Length"] = value.ToString();
				}
				else
				{
					headers.Remove("Content-Length");
				}
			}
		}

		/// <summary>
		/// Directly defines the Connection header so that client can ask for a keep-alive connection.
		/// If explicitly sets true then "Connection: Keep-Alive" is used with the request and so the same socket connection pointed by this request has the possibility to be reused by 
		/// the responding. If set to false then "Connection: Close" is used. The default is false, but even before setting Keep-Alive explicitly to true, the KeepAlive flag will result 
		/// to true if the header contains "Connection: Keep-Alive".
		/// </summary>
		public bool KeepAlive
		{
			get
			{
				// The comparison ignores case, so "keep-alive" also counts as true. Any other
				// value, or no header, reads as false.
				return headers["Connection"] != null && String.Compare(headers["Connection"],"Keep-Alive", true) == 0;
			}
			set
			{
				if (value)
				{
					headers["Connection"] = "Keep-Alive";
				}
				else
				{
					headers["Connection"] = "Close";
				}
			}
		}

		/// <summary>
		/// Directly defines the Connection header.
		/// </summary>
		public string Connection
		{
			get
			{
				return headers["Connection"];
			}
			set
			{
				if (value != null)
				{
					headers["Connection"] = value;
				}
				else
				{
					headers.Remove("Connection");
				}
			}
		}

		/// <summary>
		/// Directly defines the Cache-Control header.
		/// </summary>
		public string CacheControl
		{
			get
			{
				return headers["Cache-Control"];
			}
			set
			{
				if (value != null)
				{
					headers["Cache-Control"] = value;
				}
				else
				{
					headers.Remove("Cache-Control");
				}
			}
		}

		/// <summary>
		/// Directly defines the Cookie header.
		/// </summary>
		public string Cookie
		{
			get
			{
				return headers["Cookie"];
			}
			set
			{
				if (value != null)
				{
					headers["Cookie"] = value;
				}
				else
				{
					headers.Remove("Cookie");
				}
			}
		}

		/// <summary>
		/// Indicates that any redirection URIs should automatically be followed.
		/// </summary>
		public bool AllowAutoRedirect
		{
			get
			{
				return allowautoredirect;
			}
			set
			{
				allowautoredirect = value;
			}
		}
		#endregion

		#region Virtual method overrides

		#region Request stream manipulation

		/// <summary>
		/// Returns a Stream for writing data to the Internet resource.
		/// </summary>
		public override Stream GetRequestStream()
		{
			// return the requeststream
			return requeststream;
		}

		/// <summary>
		/// Begins an asynchronous request for a Stream object to use to write data.
		/// </summary>
		public override IAsyncResult BeginGetRequestStream(AsyncCallback Callback, object State)
		{
			// create the asyncresult object
			WebAsyncResult asyncresult = new WebAsyncResult(Callback, State, true);
			// set the waithandle
			asyncresult.WaitHandle.Set();
			// call the callback, if there is one
			if (Callback != null)
			{
				Callback.Invoke(asyncresult);
			}

			// return the WebAsyncResult
			return asyncresult;
		}

		/// <summary>
		/// Ends an asynchronous request for a Stream object to use to write data.
		/// </summary>
		public override Stream EndGetRequestStream(IAsyncResult AsyncResult)
		{
			return GetRequestStream();
		}

		#endregion

		#region Response handling

		/// <summary>
		/// Returns a response to an Internet request.
		/// </summary>
		public override WebResponse GetResponse()
		{
			// if getting the request threw an exception then rethrow it
			if (getresponseexception != null)
			{
				// An exception caught on the thread-pool worker is stored and raised again here,
				// so EndGetResponse surfaces the failure to the caller. The stored exception stays
				// set, so every later call to GetResponse throws it again.
				throw getresponseexception;
			}

			// if there isn't a response yet
			if (response == null)
			{
				// get the request stream and close it - this is necessary to make sure HTTP POST requests send a Content-Length header
				Stream requeststream  = GetRequestStream();
				// Closing a MemoryStream leaves ToArray usable, which WriteHeaders depends on. Any
				// Write through GetRequestStream after this point throws.
				if (requeststream != null)
				{
					requeststream.Close();
				}

				// create the stream
				Stream stream = CreateConnection();

				// send the request
				WriteHeaders(stream);
				stream.Flush();

				// get the response
				response = new HttpResponse(uri, stream, timeout);
				// close the stream
				stream.Close();

				// keep looping while we get redirect status codes and get a location back, for 50 redirects at the most
				int redirects = 0;
				while ((response.StatusCode == HttpStatusCode.Found || response.StatusCode == HttpStatusCode.MovedPermanently || response.StatusCode == HttpStatusCode.SeeOther || response.StatusCode == HttpStatusCode.TemporaryRedirect || response.StatusCode == HttpStatusCode.PermanentRedirect) && AllowAutoRedirect && response.Location != null)
				{
					if (++redirects > 50)
					{
						throw new WebException("Too many automatic redirections were attempted.", null, WebExceptionStatus.ProtocolError, response);
					}

					// 307 and 308 repeat the request as it was; the others use method GET, without the body, for the next request
					if (response.StatusCode != HttpStatusCode.TemporaryRedirect && response.StatusCode != HttpStatusCode.PermanentRedirect)
					{
						method = "GET";
						this.requeststream = new MemoryStream();
						ContentLength = -1;
					}

					// the location may be relative e.g. just an absolute path instead of a full uri - it is resolved against the current uri
					try
					{
						uri = new Uri(uri, response.Location);
					}
					catch (UriFormatException)
					{
						// A relative Location such as "/next" is resolved against the current
						// scheme, host and port. When the port is unknown it falls back to 443 for
						// https2 and 80 otherwise.
						UriBuilder newbase = new UriBuilder(uri.Scheme, uri.Host, uri.Port > 0 ? uri.Port : uri.Scheme.ToLower() == "https2" ? 443 : 80, response.Location);
						uri = newbase.Uri;
					}

					// close the response stream
					Stream responsestream = response.GetResponseStream();
					if (responsestream != null)
					{
						responsestream.Close();
					}

					// create a new connection to the new uri
					stream = CreateConnection();

					// send the request
					WriteHeaders(stream);
					stream.Flush();

					// get the response
					response = new HttpResponse(uri, stream, timeout);
					// close the stream
					stream.Close();
				}
			}

			// return the response
			return response;
		}

		/// <summary>
		/// Begins an asynchronous request to an Internet resource.
		/// </summary>
		public override IAsyncResult BeginGetResponse(AsyncCallback Callback, object State)
		{
			// create the asyncresult object
			WebAsyncResult asyncresult = new WebAsyncResult(Callback, State, false);

			// call the callback when there's a response
			ThreadPool.QueueUserWorkItem(new WaitCallback(GetResponseThread), asyncresult);

			// return the async result
			return asyncresult;
		}

		/// <summary>
		/// Ends an asynchronous request to an Internet resource.
		/// </summary>
		public override WebResponse EndGetResponse(IAsyncResult AsyncResult)
		{
			// wait for the worker thread, so that its response is returned and no second request is made
			AsyncResult.AsyncWaitHandle.WaitOne();
			return GetResponse();
		}

		/// <summary>
		/// Cancels an asynchronous request to an Internet resource.
		/// </summary>
		public override void Abort()
		{
			// aborting is not supported - if an exception was thrown while trying to reach the Uniform Resource Indicator (URI), use the GetResponse method to identify the exact error. 
		}
		#endregion

		#endregion

		#region Static methods

		/// <summary>
		/// Registers for the class HttpRequestFactory to be used to process http and https requests.
		/// </summary>
		public static void RegisterPrefixes()
		{
			// register support for http2 to use custom http implemenation
			WebRequest.RegisterPrefix("http2", new HttpRequestFactory());
			WebRequest.RegisterPrefix("https2", new HttpRequestFactory());
		}

		#endregion

		#region Private helper methods

		/// <summary>
		/// Creates the connection that is used to send the request.
		/// </summary>
		private Stream CreateConnection()
		{
			// close the request stream
			Stream requeststream = GetRequestStream();
			if (requeststream != null)
			{
				requeststream.Close();
			}

			// not using a http proxy unless one is chosen below
			ifusinghttpproxy = false;

			// if port is 443 then use SSL
			if (uri.Port == 443 || uri.Scheme.ToLower() == "https2")
			{
				// if there's no proxy to be used then just create an SSL stream
				if (proxy == null || proxy.IsBypassed(new Uri("https://" + uri.Host + (uri.Port > 0 ? ":" + uri.Port.ToString() : "") + uri.PathAndQuery)))
				{
					// The direct TLS connection goes to the port the URI names, or 443 when it
					// names none.
					return new SSLStream(uri.Host, uri.Port > 0 ? uri.Port : 443, Timeout);
				}
				// proxy address
				else
				{
					// The socket is created for IPv4 only, so an IPv6 proxy address fails to
					// connect.
					Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);

                    Uri proxyAdress = proxy.GetProxy(new Uri("https://" + uri.Host + (uri.Port > 0 ? ":" + uri.Port.ToString() : "") + uri.PathAndQuery));
                    
                    // resolve the proxy address
					IPAddress ipaddr;
					// When the DNS name resolves, the first address returned is used. An address
					// resolving to nothing raises ProxyNameResolutionFailure.
					if (proxyAdress.HostNameType == UriHostNameType.Dns)
					{
						IPHostEntry entry = Dns.GetHostEntry(proxyAdress.Host);

						// take the first address if there's anything
						if (entry.AddressList.Length > 0)
						{
							ipaddr = entry.AddressList[0];
						}
						else
						{
							throw new WebException("Proxy host name is neither valid IP address nor domain name", null, WebExceptionStatus.ProxyNameResolutionFailure, null);
						}
					}
					else
					{
						ipaddr = IPAddress.Parse(proxyAdress.Host);
					}

					// Set socket options
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, Timeout);
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, Timeout);

					socket.Connect(new IPEndPoint(ipaddr, proxyAdress.Port));

					// tell the proxy to make the connection
					StringBuilder connect = new StringBuilder("CONNECT ");

					connect.Append(uri.Host);
					connect.Append(":");
					// When the port is unknown, 443 is assumed for the CONNECT target.
					connect.Append(uri.Port > 0 ? uri.Port.ToString() : "443");
					connect.Append(" HTTP/1.0\r\n");

					connect.Append("Host:");

					connect.Append(uri.Host);
					connect.Append(":");
					connect.Append(uri.Port > 0 ? uri.Port.ToString() : "443");
					connect.Append("\r\n");

					// The CONNECT request carries proxy credentials only when PreAuthenticate is
					// set. Without it, a proxy that requires sign-in answers with a non-200 status
					// and the request fails below.
					if (PreAuthenticate && proxy.Credentials != null && proxy.Credentials.GetCredential(uri, "Basic") != null)
					{
						// get the username and password from the credentials cache
						NetworkCredential cred = proxy.Credentials.GetCredential(uri, "Basic");
						string plainusrpass = cred.UserName + ":" + cred.Password;
						// base64 encode it
						byte[] plainbytes = Encoding.ASCII.GetBytes(plainusrpass);
						string base64usrpass = Convert.ToBase64String(plainbytes);

						// attach it to the header
						connect.Append("Proxy-Authorization: Basic " + base64usrpass);
						connect.Append("\r\n");
					}

					// The blank line ends the CONNECT request headers.
					connect.Append("\r\n");
					// send it
					socket.Send(Encoding.ASCII.GetBytes(connect.ToString()));

					// receive a response
					byte[] buffer = new byte[10000];
					int bytesread = 0;

					bool complete = false;
					string resp = "";
					while (!complete)
					{
						// The loop keeps reading until it sees a blank line, the proxy closes the
						// connection or the fixed 10000-byte buffer, which bounds the size of the
						// proxy reply, is full.
						int b = socket.Receive(buffer, bytesread, buffer.Length - bytesread, SocketFlags.None);
						bytesread += b;
						// test to see if we've got the full response
						if (b > 0)
						{
							// get the full response
							resp = WebSession.Encoding.GetString(buffer, 0, bytesread);
							// if the response ends with \r\n\r\n or \n\n then return the buffer
							if (resp.IndexOf("\r\n\r\n") > 0 || resp.IndexOf("\n\n") > 0)
							{
								complete = true;
							}
						}
						else
						{
							complete = true;
						}
					}

					bool success = false;
					// Success is judged from the first status code after "HTTP/". For example,
					// "HTTP/1.0 200 Connection established" passes, while a 407 reply raises
					// ConnectFailure with the proxy's text included.
					if (resp.ToLower().IndexOf("http/") != -1)
					{
						int linestart = resp.IndexOf(' ', resp.ToLower().IndexOf("http/"));
						success = linestart != -1 && resp.Substring(linestart).TrimStart().StartsWith("200");
					}

					if (success == false)
					{
						throw new WebException("Proxy server failed to establish direct connection to host, received following response from proxy:\n" + resp, null, WebExceptionStatus.ConnectFailure, null);
					}

					// The TLS stream wraps the socket that is already tunnelled, so the handshake
					// goes through the proxy to the target host.
					return new SSLStream(socket, Timeout);
				}
			}

				// otherwise create a socket connection.
			else
			{
				if (proxy == null || proxy.IsBypassed(new Uri("http://" + uri.Host + (uri.Port > 0 ? ":" + uri.Port.ToString() : "") + uri.PathAndQuery)))
				{
					TcpClient tcpclient = new TcpClient(uri.Host, uri.Port>0 ? uri.Port : 80);
					return tcpclient.GetStream();
				}
				else
				{
					// This flag makes WriteHeaders send an absolute request-target, which a
					// forward proxy requires for plain HTTP.
					ifusinghttpproxy = true;
					Uri proxyAdress = proxy.GetProxy(new Uri("http://" + uri.Host + (uri.Port > 0 ? ":" + uri.Port.ToString() : "") + uri.PathAndQuery));
					// The connection goes to the proxy itself, and the target host travels in the
					// request line.
					TcpClient tcpclient = new TcpClient(proxyAdress.Host, proxyAdress.Port);
					return tcpclient.GetStream();
				}
			}
		}

		/// <summary>
		/// Thread used to call the callback when there's a response.
		/// </summary>
		private void GetResponseThread(Object asyncresult)
		{
			// grab the request out of the asyncresult
			WebAsyncResult webasyncresult = asyncresult as WebAsyncResult;

			if (webasyncresult != null)
			{
				// call the getresponse
				try
				{
					// Failures are captured rather than allowed to escape the worker thread,
					// because an unhandled exception on a pool thread would end the process.
					GetResponse();
				}
				catch (Exception exc)
				{
					getresponseexception = exc;
				}

				// indicates that the response is ready
				webasyncresult.WaitHandle.Set();

				// call the callback, if there is one
				if (webasyncresult.Callback != null)
				{
					webasyncresult.Callback.Invoke(webasyncresult);
				}
			}
		}

		/// <summary>
		/// Writes the headers of the request to the given stream.
		/// </summary>
		private void WriteHeaders(Stream stream)
		{
			// build the header
			StringBuilder builder = new StringBuilder();

			byte[] content = requeststream.ToArray();
			// if content length hasn't been explicitly set then set it to the length
			if (ContentLength == -1)
			{
				ContentLength = content.Length;
			}
			else
			{
				// ensure that only that many bytes
				Array.Resize(ref content, (int)ContentLength);
			}

			// add the method
			builder.Append(method);
			builder.Append(" ");

			// if we're using a http proxy then include the host name in the resource
			if (ifusinghttpproxy)
			{
				// The port of the URI, when it names one, is included in the absolute form written for the proxy.
				builder.Append("http://");
				builder.Append(uri.Host);
				if (uri.Port > 0)
				{
					builder.Append(":" + uri.Port.ToString());
				}
			}

			builder.Append(uri.PathAndQuery);
			builder.Append(" HTTP/1.1\r\n");

			// add common the HTTP headers
			if (Accept != null && Accept.Length > 0)
			{
				builder.Append("Accept: ");
				builder.Append(Accept);
				builder.Append("\r\n");
			}

			if (Referer != null && Referer.Length > 0)
			{
				builder.Append("Referer: ");
				builder.Append(Referer);
				builder.Append("\r\n");
			}

			if (AcceptLanguage != null && AcceptLanguage.Length > 0)
			{
				builder.Append("Accept-Language: ");
				builder.Append(AcceptLanguage);
				builder.Append("\r\n");
			}

			if (ContentType != null && ContentType.Length > 0)
			{
				builder.Append("Content-Type: ");
				builder.Append(ContentType);
				builder.Append("\r\n");
			}

			if (AcceptEncoding != null && AcceptEncoding.Length > 0)
			{
				builder.Append("Accept-Encoding: ");
				builder.Append(AcceptEncoding);
				builder.Append("\r\n");
			}

			if (UserAgent != null && UserAgent.Length > 0)
			{
				builder.Append("User-Agent: ");
				builder.Append(UserAgent);
				builder.Append("\r\n");
			}

			// add the host header
			builder.Append("Host: ");
			// The Host header carries the port when the URI names one.
			builder.Append(uri.Authority);
			builder.Append("\r\n");

			// A length of zero writes no Content-Length header, so an empty POST goes out without
			// one.
			if (ContentLength > 0)
			{
				builder.Append("Content-Length: ");
				builder.Append(ContentLength.ToString());
				builder.Append("\r\n");
			}

			if (Connection != null && Connection.Length > 0)
			{
				builder.Append("Connection: ");
				builder.Append(Connection);
				builder.Append("\r\n");
			}

			if (CacheControl != null && CacheControl.Length > 0)
			{
				builder.Append("Cache-Control: ");
				builder.Append(CacheControl);
				builder.Append("\r\n");
			}

			// if we're pre-authenticating then encode the username/password
			if (PreAuthenticate)
			{             
				if (Credentials != null && Credentials.GetCredential(uri, "Basic") != null)
				{
					// get the username and password from the credentials cache
					NetworkCredential cred = Credentials.GetCredential(uri, "Basic");
					string plainusrpass = cred.UserName + ":" + cred.Password;
					// base64 encode it
					byte[] plainbytes = Encoding.ASCII.GetBytes(plainusrpass);
					string base64usrpass = Convert.ToBase64String(plainbytes);

					// attach it to the header
					builder.Append("Authorization: Basic " + base64usrpass);
					builder.Append("\r\n");
				}

				// add proxy authorization header when the request goes to a http proxy; a tunnel or a direct connection reaches the target server
				if (ifusinghttpproxy && Proxy != null && Proxy.Credentials != null && Proxy.Credentials.GetCredential(uri, "Basic") != null)
				{
					// get the username and password from the credentials cache
					NetworkCredential cred = Proxy.Credentials.GetCredential(uri, "Basic");
					string plainusrpass = cred.UserName + ":" + cred.Password;
					// base64 encode it
					byte[] plainbytes = Encoding.ASCII.GetBytes(plainusrpass);
					string base64usrpass = Convert.ToBase64String(plainbytes);

					// attach it to the header
					builder.Append("Proxy-Authorization: Basic " + base64usrpass);
					builder.Append("\r\n");
				}
			}

			// add user defined headers
			foreach (string s in headers)
			{
				if (headers[s] != null && headers[s].Length > 0)
				{
					if (String.Compare(s, "Accept", true) != 0 &&
						String.Compare(s, "Referer", true) != 0 &&
						String.Compare(s, "Accept-Language", true) != 0 &&
						String.Compare(s, "Content-Type", true) != 0 &&
						String.Compare(s, "Accept-Encoding", true) != 0 &&
						String.Compare(s, "User-Agent", true) != 0 &&
						String.Compare(s, "Content-Length", true) != 0 &&
						String.Compare(s, "Connection", true) != 0 &&
						String.Compare(s, "Cache-Control", true) != 0)
					{
						builder.Append(s);
						builder.Append(": ");
						builder.Append(headers[s]);
						builder.Append("\r\n");
					}
				}
			}
			// add trailing <CR><LF>
			builder.Append("\r\n");

			// convert the string to a byte stream and send it
			byte[] data = Encoding.ASCII.GetBytes(builder.ToString());
			stream.Write(data, 0, data.Length);

			// send the request
			if (content.Length > 0)
			{
				stream.Write(content, 0, content.Length);
			}

			#region Debug

			//Debug
			try
			{
				//Configure
				Trace.AutoFlush = true;

				// hide credentials before tracing
				string loggedheaders = Regex.Replace(builder.ToString(), @"(Authorization: Basic )[^\r\n]*", "$1*****");

				//Write line
				Trace.WriteLine("\nManaged thread ID:" + Thread.CurrentThread.ManagedThreadId + "\n" + loggedheaders + (content.Length > 0 ? Encoding.Default.GetString(content) + "\n" : string.Empty));
			}
			catch (Exception) { }

			#endregion
		}

		#endregion
	}

	#region Delegates
	/// <summary>
	/// Delegate that is called when operation completes successfully.
	/// </summary>
	public delegate void OperationCompletedDelegate(string URL, byte[] InputData, byte[] OutputData, WebResponse Response);

	/// <summary>
	/// Delegate that is called when an operation completed with errors.
	/// </summary>
	public delegate void OperationErrorDelegate(string URL, byte[] InputData, Exception Exception, WebResponse Response);

	/// <summary>
	/// Delegate that is called to perform transformations to HTML before it is processed. Transforms the raw HTML returned from the webserver into something that can better be parsed.
	/// </summary>
	public delegate string PreProcessHTMLDelegate(string HTML);
	#endregion
}
