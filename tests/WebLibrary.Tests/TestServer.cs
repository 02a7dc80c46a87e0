using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace WebLibrary.Tests
{
	/// <summary>
	/// A small HTTP server on 127.0.0.1 for the tests. It records each request (head and body) and
	/// writes back what the handler returns. A response with a known length leaves the connection
	/// open until the client closes it, as an HTTP/1.1 server does; any other is ended by closing.
	/// With Tls it speaks TLS; a CONNECT answered with 200 goes on over TLS on the same connection.
	/// </summary>
	public class TestServer : IDisposable
	{
		private static X509Certificate2 certificate;
		private TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		private Func<string, string> handler;
		private bool tls;
		public List<string> Requests = new List<string>();
		public int Port;

		public TestServer(Func<string, string> Handler, bool Tls = false)
		{
			handler = Handler;
			tls = Tls;
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			new Thread(Accept) { IsBackground = true }.Start();
		}

		public string Url
		{
			get { return "http2://127.0.0.1:" + Port; }
		}

		/// <summary>
		/// The only request received so far, waiting a little for it.
		/// </summary>
		public string Request
		{
			get
			{
				for (int i = 0; i < 100 && Requests.Count == 0; i++)
				{
					Thread.Sleep(20);
				}
				lock (Requests)
				{
					return Requests[Requests.Count - 1];
				}
			}
		}

		/// <summary>
		/// A response with a Content-Length body.
		/// </summary>
		public static string Ok(string Body, string Headers = "")
		{
			return "HTTP/1.1 200 OK\r\n" + Headers + "Content-Length: " + Encoding.UTF8.GetByteCount(Body) + "\r\n\r\n" + Body;
		}

		public void Dispose()
		{
			listener.Stop();
		}

		private void Accept()
		{
			try
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					new Thread(() => Serve(client)) { IsBackground = true }.Start();
				}
			}
			catch (Exception)
			{
			}
		}

		private void Serve(TcpClient client)
		{
			using (client)
			{
				try
				{
					client.ReceiveTimeout = 10000;
					Stream stream = client.GetStream();
					if (tls)
					{
						stream = Secure(stream);
					}
					string response;
					while (true)
					{
						string request = ReadRequest(stream);
						lock (Requests)
						{
							Requests.Add(request);
						}
						response = handler(request);
						stream.Write(Encoding.UTF8.GetBytes(response));
						if (!request.StartsWith("CONNECT") || !response.StartsWith("HTTP/1.0 200"))
						{
							break;
						}
						stream = Secure(stream);
					}
					string head = response.Substring(0, response.IndexOf("\r\n\r\n"));
					if (head.Contains("Content-Length") || head.Contains("chunked"))
					{
						// wait for the client to close the connection
						stream.ReadByte();
					}
				}
				catch (Exception)
				{
				}
			}
		}

		private static Stream Secure(Stream stream)
		{
			if (certificate == null)
			{
				RSA key = RSA.Create(2048);
				CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
				certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
			}
			SslStream ssl = new SslStream(stream);
			ssl.AuthenticateAsServer(certificate);
			return ssl;
		}

		/// <summary>
		/// Reads the head up to its blank line and then the body by its Content-Length.
		/// </summary>
		private static string ReadRequest(Stream stream)
		{
			MemoryStream request = new MemoryStream();
			while (request.Length < 4 || Encoding.Latin1.GetString(request.ToArray(), (int)request.Length - 4, 4) != "\r\n\r\n")
			{
				int b = stream.ReadByte();
				if (b == -1)
				{
					throw new IOException("closed");
				}
				request.WriteByte((byte)b);
			}
			string head = Encoding.Latin1.GetString(request.ToArray());
			int length = head.IndexOf("Content-Length: ");
			if (length != -1)
			{
				length = int.Parse(head.Substring(length + 16, head.IndexOf('\r', length) - length - 16));
				byte[] body = new byte[length];
				for (int read = 0; read < length; )
				{
					read += stream.Read(body, read, length - read);
				}
				request.Write(body);
			}
			return Encoding.Latin1.GetString(request.ToArray());
		}
	}
}
