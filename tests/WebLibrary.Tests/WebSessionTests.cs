/*
 * Drives WebSession against a local TestServer, covering GET with redirects, form submission by
 * GET, POST and multipart, asynchronous events, cookies and HTML preprocessing. The server's
 * handler routes by request line: /start redirects to /forms.html, /forms.html returns two forms
 * and sets two cookies, /bad.html returns unclosed markup, and any other path returns a small
 * result page. Tests read what the server received through server.Request and what the session
 * parsed through session.Document.
 */
using System;
using System.Collections;
using System.Text;
using System.Threading;
using Xunit;

namespace WebLibrary.Tests
{
	public class WebSessionTests : IDisposable
	{
		private const string Forms =
			"<html><body><p>Forms</p>\n" +
			"<form name=\"g\" action=\"/result.html\"><input name=\"q\" value=\"a b\"><input type=\"submit\" name=\"go\" value=\"Go\"></form>\n" +
			"<form name=\"p\" action=\"result.html\" method=\"post\"><input name=\"q\" value=\"v\"><input type=\"file\" name=\"up\"></form>\n" +
			"</body></html>";

		/// <summary>
		/// The cookie "a" has a Path and "b" has none; both are later expected in requests to other
		/// pages.
		/// </summary>
		private TestServer server = new TestServer(request =>
			request.StartsWith("GET /start") ? "HTTP/1.1 302 Found\r\nLocation: /forms.html\r\nContent-Length: 0\r\n\r\n" :
			request.StartsWith("GET /forms.html") ? TestServer.Ok(Forms, "Set-Cookie: a=1; Path=/\r\nSet-Cookie: b=2\r\n") :
			request.StartsWith("GET /bad.html") ? TestServer.Ok("<div><p>open</div>") :
			TestServer.Ok("<p>Result</p>"));

		public WebSessionTests()
		{
			// xUnit builds a new instance for every test, so this runs and a fresh server starts
			// before each one.
			HttpRequest.RegisterPrefixes();
		}

		public void Dispose()
		{
			server.Dispose();
		}

		[Fact]
		public void GetFollowsRedirectsIntoTheDocument()
		{
			WebSession session = new WebSession();
			session.Get(server.Url + "/start");
			// After the 302 the document's URL is the redirect target, not the address first
			// requested.
			Assert.Equal(server.Url + "/forms.html", session.Document.URL);
			Assert.NotNull(session.Document.Forms["g"]);
			Assert.StartsWith("Forms", session.Document.Body.InnerText);
		}

		[Fact]
		public void SubmitSendsGetAndPostForms()
		{
			WebSession session = new WebSession();
			session.Get(server.Url + "/forms.html");
			session.Document.Forms["g"].Submit();
			// A GET form puts its encoded fields into the query of its root-relative action.
			Assert.StartsWith("GET /result.html?q=a+b&go=Go HTTP/1.1", server.Request);
			Assert.Equal("Result", session.Document.Body.InnerText);

			session.Get(server.Url + "/forms.html");
			session.Document.Forms["p"].Submit();
			// The relative action "result.html" resolves against the folder of /forms.html.
			Assert.StartsWith("POST /result.html HTTP/1.1", server.Request);
			Assert.Contains("Content-Type: application/x-www-form-urlencoded\r\n", server.Request);
			// The file input with nothing attached is still sent, with an empty value.
			Assert.EndsWith("\r\n\r\nq=v&up=", server.Request);
			Assert.Equal(server.Url + "/result.html", session.Document.URL);
		}

		[Fact]
		public void AsyncOperationsRaiseTheirEvents()
		{
			WebSession session = new WebSession();
			AutoResetEvent done = new AutoResetEvent(false);
			string completed = null;
			byte[] posted = null;
			Exception failure = null;
			// The handlers run on another thread, so each sets the event and the test waits on it
			// with a timeout.
			session.OperationCompleted += (url, input, output, response) =>
			{
				completed = url + " " + Encoding.UTF8.GetString(output);
				posted = input;
				done.Set();
			};
			session.OperationError += (url, input, exception, response) =>
			{
				failure = exception;
				done.Set();
			};
			session.AsyncGet(server.Url + "/forms.html");
			Assert.True(done.WaitOne(5000));
			Assert.Equal(server.Url + "/forms.html " + Forms, completed);
			Assert.NotNull(session.Document.Forms["p"]);

			session.Document.Forms["p"].AsyncSubmit();
			Assert.True(done.WaitOne(5000));
			Assert.Equal(server.Url + "/result.html <p>Result</p>", completed);
			Assert.Equal("q=v&up=", Encoding.ASCII.GetString(posted));
			Assert.Equal("Result", session.Document.Body.InnerText);

			// The server is stopped before use, so its port refuses the connection and
			// OperationError fires instead.
			TestServer stopped = new TestServer(request => "");
			stopped.Dispose();
			session.AsyncGet(stopped.Url + "/");
			Assert.True(done.WaitOne(5000));
			Assert.NotNull(failure);
		}

		[Fact]
		public void UploadFileSubmitsMultipart()
		{
			WebSession session = new WebSession();
			session.Get(server.Url + "/forms.html");
			session.Document.Forms["p"].UploadFile("up", "data.bin", new byte[] { 0, 1, 255 });
			session.Document.Forms["p"].Submit();
			Assert.Contains("Content-Type: multipart/form-data; boundary=", server.Request);
			Assert.Contains("Content-Disposition: form-data; name=\"q\"\r\n\r\nv\r\n", server.Request);
			Assert.Contains("Content-Disposition: form-data; name=\"up\"; filename=\"data.bin\"\r\nContent-Type: application/octet-stream\r\n\r\n\u0000\u0001\u00ff\r\n", server.Request);

			// a later submission without files is URL-encoded again
			session.Get(server.Url + "/forms.html");
			session.Document.Forms["p"].Submit();
			Assert.Contains("Content-Type: application/x-www-form-urlencoded\r\n", server.Request);
		}

		[Fact]
		public void CookiesAreKeptAndSent()
		{
			WebSession session = new WebSession();
			session.Get(server.Url + "/forms.html");
			Assert.Equal("1", session.Cookies["a"].Value);
			session.Get(server.Url + "/other.html");
			// Cookie order is not fixed, so the pattern accepts both orders.
			Assert.Matches("Cookie: (a=1; b=2|b=2; a=1)\r\n", server.Request);

			Assert.Null(session.Cookies["missing"]);
			Assert.Throws<ArgumentException>(() => ((IDictionary)session.Cookies).Add("c", "not a cookie"));
			WebCookies copy = (WebCookies)session.Cookies.Clone();
			Assert.Equal(2, copy.Count);
			// Clone copies the collection but shares the cookie objects themselves.
			Assert.Same(session.Cookies["b"], copy["b"]);
		}

		[Fact]
		public void PreProcessHtmlRunsBeforeParsingAndBadPagesThrow()
		{
			WebSession session = new WebSession();
			session.PreProcessHTML = html => html.Replace("Result", "Changed");
			session.Get(server.Url + "/result.html");
			Assert.Equal("Changed", session.Document.Body.InnerText);

			Exception error = null;
			session.OperationError += (url, input, exception, response) => error = exception;
			// The parse failure reaches the caller as an HTMLParseException carrying the raw page,
			// and the same object is also passed to OperationError.
			HTMLParseException thrown = Assert.Throws<HTMLParseException>(() => session.Get(server.Url + "/bad.html"));
			Assert.Equal("<div><p>open</div>", thrown.HTML);
			Assert.Same(thrown, error);
		}
	}
}
