/*
 * Exercises HttpRequest end to end over real sockets against local TestServer instances, each
 * built from a function that turns the text of a received request into the raw reply text. Each
 * test checks both what the client parsed and what the server recorded, in Request for the latest
 * request and in Requests for all of them. The constructor registers the prefixes so that
 * WebRequest.Create hands http2 and https2 addresses to HttpRequest, which Create then relies on
 * when it casts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace WebLibrary.Tests
{
	public class HttpRequestTests
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so the registration runs before every test.
		/// </summary>
		public HttpRequestTests()
		{
			HttpRequest.RegisterPrefixes();
		}

		private static HttpRequest Create(string Url)
		{
			HttpRequest request = (HttpRequest)WebRequest.Create(Url);
			// a client that read a known-length body up to the end of the stream would time out
			request.Timeout = 3000;
			return request;
		}

		/// <summary>
		/// For an HttpResponse the stream is the body already read into memory, so ReadToEnd does
		/// not touch the connection.
		/// </summary>
		private static string Body(WebResponse Response)
		{
			return new StreamReader(Response.GetResponseStream()).ReadToEnd();
		}

		[Fact]
		public void GetReadsLengthChunkedAndClosedBodies()
		{
			// One server answers three ways so that each body framing is covered: a body by
			// length, a chunked body whose chunks of 3 and 7 bytes join into "by chunks!", and a
			// body with no length that is read until the server closes the connection.
			using (TestServer server = new TestServer(request =>
				request.StartsWith("GET /length") ? TestServer.Ok("by length", "X-Test: yes\r\n") :
				request.StartsWith("GET /chunked") ? "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n3\r\nby \r\n7\r\nchunks!\r\n0\r\n\r\n" :
				"HTTP/1.1 404 Not Found\r\nContent-Type: text/plain\r\n\r\nby close"))
			{
				HttpResponse response = (HttpResponse)Create(server.Url + "/length?q=1").GetResponse();
				// The request line keeps both the path and the query.
				Assert.StartsWith("GET /length?q=1 HTTP/1.1\r\n", server.Request);
				Assert.Equal(HttpStatusCode.OK, response.StatusCode);
				Assert.Equal("yes", response.Headers["X-Test"]);
				Assert.Equal("by length", Body(response));

				Assert.Equal("by chunks!", Body(Create(server.Url + "/chunked").GetResponse()));

				response = (HttpResponse)Create(server.Url + "/closed").GetResponse();
				Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
				Assert.Equal("text/plain", response.ContentType);
				Assert.Equal("by close", Body(response));
			}
			// "garbage" does not start with "HTTP/", so reading the status line fails with
			// ServerProtocolViolation.
			using (TestServer server = new TestServer(request => "garbage\r\n\r\n"))
			{
				WebException invalid = Assert.Throws<WebException>(() => Create(server.Url + "/").GetResponse());
				Assert.Equal(WebExceptionStatus.ServerProtocolViolation, invalid.Status);
			}
		}

		[Fact]
		public void PostSendsTheRequestStream()
		{
			using (TestServer server = new TestServer(request => TestServer.Ok("done")))
			{
				HttpRequest request = Create(server.Url + "/post");
				request.Method = "POST";
				request.ContentType = "application/x-www-form-urlencoded";
				byte[] data = Encoding.ASCII.GetBytes("a=1&b=2");
				request.GetRequestStream().Write(data, 0, data.Length);
				request.GetResponse();
				Assert.StartsWith("POST /post HTTP/1.1\r\n", server.Request);
				Assert.Contains("Content-Type: application/x-www-form-urlencoded\r\n", server.Request);
				// "a=1&b=2" is 7 bytes, so the header must say 7, and the data must come right
				// after the blank line.
				Assert.Contains("Content-Length: 7\r\n", server.Request);
				Assert.EndsWith("\r\n\r\na=1&b=2", server.Request);
			}
		}

		[Fact]
		public void RedirectsAreFollowedAsGet()
		{
			// A second server gives an absolute Location on another port; it is disposed by hand
			// at the end because it is used throughout the using block.
			TestServer target = new TestServer(request => TestServer.Ok("target"));
			using (TestServer server = new TestServer(request =>
				request.StartsWith("POST /relative") ? "HTTP/1.1 302 Found\r\nLocation: /next?x=1\r\nContent-Length: 0\r\n\r\n" :
				request.StartsWith("GET /absolute") ? "HTTP/1.1 302 Found\r\nLocation: " + target.Url + "/moved\r\nContent-Length: 0\r\n\r\n" :
				request.StartsWith("GET /permanent") ? "HTTP/1.1 301 Moved Permanently\r\nLocation: /next\r\nContent-Length: 0\r\n\r\n" :
				request.StartsWith("POST /keep") ? "HTTP/1.1 307 Temporary Redirect\r\nLocation: /kept\r\nContent-Length: 0\r\n\r\n" :
				request.StartsWith("GET /loop") ? "HTTP/1.1 302 Found\r\nLocation: /loop\r\nContent-Length: 0\r\n\r\n" :
				TestServer.Ok("next")))
			{
				byte[] data = Encoding.ASCII.GetBytes("a=1");
				HttpRequest request = Create(server.Url + "/relative");
				request.Method = "POST";
				request.GetRequestStream().Write(data, 0, data.Length);
				HttpResponse response = (HttpResponse)request.GetResponse();
				Assert.Equal("next", Body(response));
				// The relative Location is resolved against the first server, and the 302 turns
				// the POST into a GET without a body or Content-Length.
				Assert.StartsWith("GET /next?x=1 HTTP/1.1", server.Request);
				Assert.DoesNotContain("Content-Length", server.Request);

				Assert.Equal("next", Body(Create(server.Url + "/permanent").GetResponse()));
				Assert.StartsWith("GET /next HTTP/1.1", server.Request);

				// A 307, unlike 301 and 302, must keep both the method and the posted data.
				request = Create(server.Url + "/keep");
				request.Method = "POST";
				request.GetRequestStream().Write(data, 0, data.Length);
				Assert.Equal("next", Body(request.GetResponse()));
				Assert.StartsWith("POST /kept HTTP/1.1", server.Request);
				Assert.EndsWith("\r\n\r\na=1", server.Request);

				// /loop redirects to itself; running it on a task with a 10 second limit turns a
				// client that never stops into a failed test instead of a hung one.
				Task<WebException> loop = Task.Run(() => Assert.Throws<WebException>(() => Create(server.Url + "/loop").GetResponse()));
				Assert.True(loop.Wait(10000));
				Assert.Equal(WebExceptionStatus.ProtocolError, loop.Result.Status);
				// ResponseUri of the first response is the address it ended at after the redirect,
				// not the one requested.
				Assert.Equal(server.Url + "/next?x=1", response.ResponseUri.ToString());

				Assert.Equal("target", Body(Create(server.Url + "/absolute").GetResponse()));
				Assert.StartsWith("GET /moved HTTP/1.1", target.Request);

				// With AllowAutoRedirect off, the 302 itself comes back with its Location.
				request = Create(server.Url + "/absolute");
				request.AllowAutoRedirect = false;
				response = (HttpResponse)request.GetResponse();
				Assert.Equal(HttpStatusCode.Found, response.StatusCode);
				Assert.Equal(target.Url + "/moved", response.Location);
			}
			target.Dispose();
		}

		[Fact]
		public void AsyncCallsGiveTheResponseOrTheFailure()
		{
			using (TestServer server = new TestServer(request => TestServer.Ok("async")))
			{
				HttpRequest request = Create(server.Url + "/");
				Stream requeststream = null;
				// The check needs the callback to have stored the stream by the time
				// GetRequestStream returns, and both calls to give the same object.
				request.BeginGetRequestStream(result => requeststream = request.EndGetRequestStream(result), null);
				Assert.Same(request.GetRequestStream(), requeststream);

				string body = null;
				IAsyncResult asyncresult = request.BeginGetResponse(result => body = Body(request.EndGetResponse(result)), "state");
				// The wait handle can be set before the callback has stored the body, so the loop
				// below polls up to 100 × 20 ms.
				Assert.True(asyncresult.AsyncWaitHandle.WaitOne(5000));
				Assert.Equal("state", asyncresult.AsyncState);
				for (int i = 0; i < 100 && body == null; i++)
				{
					Thread.Sleep(20);
				}
				Assert.Equal("async", body);
			}

			// EndGetResponse called at once waits for the call that is under way instead of making a second one
			using (TestServer slow = new TestServer(request => { Thread.Sleep(300); return TestServer.Ok("slow"); }))
			{
				HttpRequest request = Create(slow.Url + "/");
				IAsyncResult pending = request.BeginGetResponse(result => { }, null);
				Assert.Equal("slow", Body(request.EndGetResponse(pending)));
				Assert.True(pending.IsCompleted);
				// A single recorded request shows that EndGetResponse did not open a second
				// connection.
				Assert.Single(slow.Requests);
			}

			// nothing listens on the port of a server that has stopped
			TestServer stopped = new TestServer(request => "");
			stopped.Dispose();
			// The refused connection reaches the callback through EndGetResponse as a bare
			// SocketException; the event carries it back to the test thread.
			HttpRequest failing = Create(stopped.Url + "/");
			Exception failure = null;
			ManualResetEvent done = new ManualResetEvent(false);
			failing.BeginGetResponse(result =>
			{
				try
				{
					failing.EndGetResponse(result);
				}
				catch (Exception e)
				{
					failure = e;
				}
				done.Set();
			}, null);
			Assert.True(done.WaitOne(5000));
			Assert.IsType<SocketException>(failure);
		}

		[Fact]
		public void Https2TalksTlsToTheUrisPort()
		{
			// The true argument makes the server speak TLS, and the https2 address gives the port
			// to connect to.
			using (TestServer server = new TestServer(request => TestServer.Ok("secure"), true))
			{
				Assert.Equal("secure", Body(Create("https2://localhost:" + server.Port + "/s").GetResponse()));
				Assert.StartsWith("GET /s HTTP/1.1", server.Request);
			}
		}

		[Fact]
		public void ProxiesGetTheAbsoluteTargetOrAConnect()
		{
			// The proxy answers any non-CONNECT request itself, accepts a CONNECT only when it
			// carries the expected credentials, cuts off the reply to port 8444, and refuses
			// everything else with 407.
			using (TestServer proxy = new TestServer(request =>
				!request.StartsWith("CONNECT") ? TestServer.Ok("proxied") :
				request.Contains("Proxy-Authorization: Basic dTpw") ? "HTTP/1.0 200 Connection established\r\n\r\n" :
				// a reply that stops before its blank line, after which the proxy closes the connection
				request.StartsWith("CONNECT example.invalid:8444") ? "HTTP/1.0 403 Forbidden\r\n" :
				"HTTP/1.0 407 Proxy Authentication Required\r\n\r\n"))
			{
				// Through a proxy, a plain request puts the whole target address in its request
				// line, so the made-up host is never looked up.
				HttpRequest request = Create("http2://example.invalid:8081/page?q=1");
				request.Proxy = new WebProxy("http://127.0.0.1:" + proxy.Port);
				Assert.Equal("proxied", Body(request.GetResponse()));
				Assert.StartsWith("GET http://example.invalid:8081/page?q=1 HTTP/1.1", proxy.Request);

				request = Create("https2://example.invalid:8443/tunnel");
				request.Proxy = new WebProxy("http://127.0.0.1:" + proxy.Port);
				request.Proxy.Credentials = new NetworkCredential("u", "p");
				request.PreAuthenticate = true;
				Assert.Equal("proxied", Body(request.GetResponse()));
				// Requests[1] is the CONNECT; the GET that follows it carries only the path and
				// must not repeat the proxy credentials.
				Assert.StartsWith("CONNECT example.invalid:8443 HTTP/1.0\r\n", proxy.Requests[1]);
				Assert.Contains("Proxy-Authorization: Basic dTpw\r\n", proxy.Requests[1]);
				Assert.StartsWith("GET /tunnel HTTP/1.1", proxy.Request);
				Assert.DoesNotContain("Proxy-Authorization", proxy.Request);

				// Without credentials the 407 must surface as ConnectFailure.
				request = Create("https2://example.invalid:8443/refused");
				request.Proxy = new WebProxy("http://127.0.0.1:" + proxy.Port);
				WebException refused = Assert.Throws<WebException>(() => request.GetResponse());
				Assert.Equal(WebExceptionStatus.ConnectFailure, refused.Status);

				request = Create("https2://example.invalid:8444/cut");
				request.Proxy = new WebProxy("http://127.0.0.1:" + proxy.Port);
				// The reply has no blank line, so the time limit catches a client that waits
				// forever for the end of the headers.
				Task<WebException> cut = Task.Run(() => Assert.Throws<WebException>(() => request.GetResponse()));
				Assert.True(cut.Wait(5000));
				Assert.Equal(WebExceptionStatus.ConnectFailure, cut.Result.Status);
			}
		}

		[Fact]
		public void PreAuthenticateSendsBasicAndTracesItHidden()
		{
			using (TestServer server = new TestServer(request => TestServer.Ok("")))
			{
				StringWriter trace = new StringWriter();
				TextWriterTraceListener listener = new TextWriterTraceListener(trace);
				// The listener collects what the request traces, and it is removed right after the
				// call so that the rest of the run does not write into it.
				Trace.Listeners.Add(listener);
				HttpRequest request = Create(server.Url + "/auth");
				request.Credentials = new NetworkCredential("user", "secret");
				request.PreAuthenticate = true;
				request.Headers["X-Extra"] = "1";
				request.GetResponse();
				Trace.Listeners.Remove(listener);
				Assert.Contains("Authorization: Basic dXNlcjpzZWNyZXQ=\r\n", server.Request);
				Assert.Contains("X-Extra: 1\r\n", server.Request);
				// The server receives the real credentials, while the trace shows only a masked
				// value and never the encoded secret.
				Assert.Contains("Authorization: Basic *****", trace.ToString());
				Assert.DoesNotContain("dXNlcjpzZWNyZXQ=", trace.ToString());
			}
		}
	}
}
