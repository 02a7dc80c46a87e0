using System;
using System.IO;
using System.Net;
using System.Text;

namespace WebLibrary
{
	/// <summary>
	/// A browsing session: gets and posts pages into a WebDocument, keeps the cookies that the
	/// answers set and raises an event when an operation completes or fails.
	/// </summary>
	public class WebSession
	{
		private static Encoding encoding = Encoding.Default;
		private WebDocument document;
		private WebCookies cookies = new WebCookies();
		private string contenttype = "application/x-www-form-urlencoded";
		private bool writeparsed;
		private string parsedfilename = "";
		private bool toleratenoclosingtags;
		private bool toleratenoclosingquotes;
		private bool tolerateextraclosingquotes;
		private PreProcessHTMLDelegate preprocesshtml;

		/// <summary>
		/// Raised when a get or post completes, with the URL, the posted data, the body and the response.
		/// </summary>
		public event OperationCompletedDelegate OperationCompleted;

		/// <summary>
		/// Raised when a get or post fails, with the URL, the posted data, the exception and the response if there was one.
		/// </summary>
		public event OperationErrorDelegate OperationError;

		#region Properties

		/// <summary>
		/// The encoding that decodes pages and the answers of proxies.
		/// </summary>
		public static Encoding Encoding
		{
			get {return encoding;}
			set {encoding = value;}
		}

		/// <summary>
		/// The page that the last operation fetched.
		/// </summary>
		public WebDocument Document
		{
			get {return document;}
		}

		/// <summary>
		/// The cookies that are sent with each request.
		/// </summary>
		public WebCookies Cookies
		{
			get {return cookies;}
		}

		/// <summary>
		/// The Content-Type of posted data.
		/// </summary>
		public string ContentType
		{
			get {return contenttype;}
			set {contenttype = value;}
		}

		/// <summary>
		/// Saves the HTML of each page to ParsedFilename before it is parsed.
		/// </summary>
		public bool WriteParsed
		{
			get {return writeparsed;}
			set {writeparsed = value;}
		}

		public string ParsedFilename
		{
			get {return parsedfilename;}
			set {parsedfilename = value;}
		}

		public bool TolerateNoClosingTags
		{
			get {return toleratenoclosingtags;}
			set {toleratenoclosingtags = value;}
		}

		public bool TolerateNoClosingQuotes
		{
			get {return toleratenoclosingquotes;}
			set {toleratenoclosingquotes = value;}
		}

		public bool TolerateExtraClosingQuotes
		{
			get {return tolerateextraclosingquotes;}
			set {tolerateextraclosingquotes = value;}
		}

		/// <summary>
		/// Transforms the HTML of each page before it is parsed, when set.
		/// </summary>
		public PreProcessHTMLDelegate PreProcessHTML
		{
			get {return preprocesshtml;}
			set {preprocesshtml = value;}
		}

		#endregion

		#region Operations

		/// <summary>
		/// Gets the page at the URL into Document.
		/// </summary>
		public void Get(string URL)
		{
			Request(URL,null);
		}

		/// <summary>
		/// Posts the data to the URL and reads the page that comes back into Document.
		/// </summary>
		public void Post(string URL, byte[] Data)
		{
			Request(URL,Data);
		}

		/// <summary>
		/// Gets the page at the URL; returns at once, and the outcome comes through OperationCompleted or OperationError.
		/// </summary>
		public void AsyncGet(string URL)
		{
			AsyncRequest(URL,null);
		}

		/// <summary>
		/// Posts the data to the URL; returns at once, and the outcome comes through OperationCompleted or OperationError.
		/// </summary>
		public void AsyncPost(string URL, byte[] Data)
		{
			AsyncRequest(URL,Data);
		}

		#endregion

		#region Private helper methods

		private void Request(string URL, byte[] Data)
		{
			Complete(URL,Data,null,null);
		}

		private void AsyncRequest(string URL, byte[] Data)
		{
			try
			{
				WebRequest request = CreateRequest(URL,Data);
				request.BeginGetResponse(new AsyncCallback(ResponseCallback),new object[] {request,URL,Data});
			}
			catch(Exception e)
			{
				if(OperationError != null)
				{
					OperationError(URL,Data,e,null);
				}
			}
		}

		private void ResponseCallback(IAsyncResult AsyncResult)
		{
			object[] state = (object[])AsyncResult.AsyncState;
			Complete((string)state[1],(byte[])state[2],(WebRequest)state[0],AsyncResult);
		}

		/// <summary>
		/// Gets the response, of a new request or of the asynchronous call that has ended, reads it into Document and raises
		/// OperationCompleted; a failure raises OperationError and is thrown on by a synchronous call only.
		/// </summary>
		private void Complete(string URL, byte[] Data, WebRequest Request, IAsyncResult AsyncResult)
		{
			WebResponse response = null;
			byte[] body;
			try
			{
				response = AsyncResult == null ? CreateRequest(URL,Data).GetResponse() : Request.EndGetResponse(AsyncResult);
				body = Receive(response);
			}
			catch(Exception e)
			{
				if(OperationError != null)
				{
					OperationError(URL,Data,e,response);
				}
				if(AsyncResult == null)
				{
					throw;
				}
				return;
			}
			if(OperationCompleted != null)
			{
				OperationCompleted(URL,Data,body,response);
			}
		}

		/// <summary>
		/// Makes the request with the session's cookies; data, when given, is posted with ContentType.
		/// </summary>
		private WebRequest CreateRequest(string URL, byte[] Data)
		{
			WebRequest request = WebRequest.Create(URL);
			StringBuilder cookie = new StringBuilder();
			foreach(WebCookie c in cookies.Values)
			{
				if(cookie.Length > 0)
				{
					cookie.Append("; ");
				}
				cookie.Append(c.Name + "=" + c.Value);
			}
			if(cookie.Length > 0)
			{
				request.Headers["Cookie"] = cookie.ToString();
			}
			if(Data != null)
			{
				request.Method = "POST";
				request.ContentType = contenttype;
				Stream stream = request.GetRequestStream();
				stream.Write(Data,0,Data.Length);
				stream.Close();
			}
			return request;
		}

		/// <summary>
		/// Stores the cookies of the answer, reads its body and parses it into Document; returns the body.
		/// </summary>
		private byte[] Receive(WebResponse Response)
		{
			string[] setcookies = Response.Headers.GetValues("Set-Cookie");
			if(setcookies != null)
			{
				foreach(string setcookie in setcookies)
				{
					string pair = setcookie.Split(';')[0];
					if(pair.IndexOf('=') > 0)
					{
						string name = pair.Substring(0,pair.IndexOf('=')).Trim();
						cookies[name] = new WebCookie(name,pair.Substring(pair.IndexOf('=')+1).Trim());
					}
				}
			}
			MemoryStream stream = new MemoryStream();
			Response.GetResponseStream().CopyTo(stream);
			byte[] body = stream.ToArray();
			string html = encoding.GetString(body);
			if(preprocesshtml != null)
			{
				html = preprocesshtml(html);
			}
			try
			{
				document = new WebDocument(Response.ResponseUri.ToString(),html,this);
			}
			catch(Exception e)
			{
				throw new HTMLParseException(e.Message,e,html);
			}
			return body;
		}

		#endregion
	}

	/// <summary>
	/// A cookie: its name and value.
	/// </summary>
	[Serializable()]
	public class WebCookie
	{
		private string name;
		private string cookievalue;

		public WebCookie(string Name, string Value)
		{
			name = Name;
			cookievalue = Value;
		}

		public string Name
		{
			get {return name;}
		}

		public string Value
		{
			get {return cookievalue;}
		}
	}
}
