using System;
using System.IO;
using System.Net;
using System.Text;

namespace WebLibrary
{
	/// <summary>
	/// The answer to an HttpRequest. The constructor reads the whole answer from the connection, so the connection can be closed right after it.
	/// </summary>
	public class HttpResponse : WebResponse
	{
		#region Class members

		private Uri uri;
		private WebHeaderCollection headers = new WebHeaderCollection();
		private HttpStatusCode statuscode;
		private MemoryStream body = new MemoryStream();

		#endregion

		#region Constructors and destructor

		/// <summary>
		/// Reads the status line, the headers and the body from the stream. A timeout above 0 is the read timeout in milliseconds.
		/// </summary>
		internal HttpResponse(Uri URI, Stream stream, int timeout)
		{
			uri = URI;
			if (timeout > 0 && stream.CanTimeout)
			{
				stream.ReadTimeout = timeout;
			}

			// the status line, for example "HTTP/1.1 200 OK"
			string line = ReadLine(stream);
			string[] parts = line.Split(' ');
			if (!line.StartsWith("HTTP/") || parts.Length < 2)
			{
				throw new WebException("Invalid status line received from server: " + line, null, WebExceptionStatus.ServerProtocolViolation, null);
			}
			statuscode = (HttpStatusCode)int.Parse(parts[1]);

			// the headers, up to the blank line
			for (line = ReadLine(stream); line.Length > 0; line = ReadLine(stream))
			{
				int colon = line.IndexOf(':');
				if (colon > 0)
				{
					headers.Add(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
				}
			}

			// the body: chunked, by Content-Length, or up to the end of the stream
			if (headers["Transfer-Encoding"] != null && headers["Transfer-Encoding"].ToLower().IndexOf("chunked") != -1)
			{
				int size = Convert.ToInt32(ReadLine(stream).Split(';')[0].Trim(), 16);
				while (size > 0)
				{
					Copy(stream, size);
					// the line break that ends the chunk
					ReadLine(stream);
					size = Convert.ToInt32(ReadLine(stream).Split(';')[0].Trim(), 16);
				}
				// skip the trailer up to its blank line
				while (ReadLine(stream).Length > 0)
				{
				}
			}
			else if (headers["Content-Length"] != null)
			{
				Copy(stream, long.Parse(headers["Content-Length"]));
			}
			else
			{
				stream.CopyTo(body);
			}
			body.Position = 0;
		}

		#endregion

		#region Properties

		/// <summary>
		/// The status code of the answer.
		/// </summary>
		public HttpStatusCode StatusCode
		{
			get
			{
				return statuscode;
			}
		}

		/// <summary>
		/// The Location header, or null if there is none.
		/// </summary>
		public string Location
		{
			get
			{
				return headers["Location"];
			}
		}

		#endregion

		#region Virtual property overrides

		/// <summary>
		/// The headers of the answer.
		/// </summary>
		public override WebHeaderCollection Headers
		{
			get
			{
				return headers;
			}
		}

		/// <summary>
		/// The Content-Type header.
		/// </summary>
		public override string ContentType
		{
			get
			{
				return headers["Content-Type"];
			}
		}

		/// <summary>
		/// The length of the body.
		/// </summary>
		public override long ContentLength
		{
			get
			{
				return body.Length;
			}
		}

		/// <summary>
		/// The URI that answered.
		/// </summary>
		public override Uri ResponseUri
		{
			get
			{
				return uri;
			}
		}

		#endregion

		#region Virtual method overrides

		/// <summary>
		/// Returns the body of the answer.
		/// </summary>
		public override Stream GetResponseStream()
		{
			return body;
		}

		/// <summary>
		/// Closes the body.
		/// </summary>
		public override void Close()
		{
			body.Close();
		}

		#endregion

		#region Private helper methods

		/// <summary>
		/// Reads a line up to its line feed, without the line break; at the end of the stream it returns what was read.
		/// </summary>
		private static string ReadLine(Stream stream)
		{
			StringBuilder line = new StringBuilder();
			int b = stream.ReadByte();
			while (b != -1 && b != '\n')
			{
				if (b != '\r')
				{
					line.Append((char)b);
				}
				b = stream.ReadByte();
			}
			return line.ToString();
		}

		/// <summary>
		/// Copies count bytes of the stream to the body, or fewer if the stream ends first.
		/// </summary>
		private void Copy(Stream stream, long count)
		{
			byte[] buffer = new byte[8192];
			while (count > 0)
			{
				int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
				if (read <= 0)
				{
					break;
				}
				body.Write(buffer, 0, read);
				count -= read;
			}
		}

		#endregion
	}
}
