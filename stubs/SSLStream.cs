// A small stand-in for the SSLClient library, which no package registry serves. It carries the
// bytes of a connection over TLS by handing the work on to System.Net.Security.SslStream, and it
// accepts the server's certificate as it comes.
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;

namespace SSLClient
{
	/// <summary>
	/// A TLS connection to a host, made directly or over a socket already tunnelled through a proxy.
	/// </summary>
	public class SSLStream : Stream
	{
		private SslStream stream;

		/// <summary>
		/// Connects to the host and port and starts TLS.
		/// </summary>
		public SSLStream(string Host, int Port, int Timeout)
		{
			TcpClient client = new TcpClient(Host, Port);
			client.SendTimeout = Timeout;
			client.ReceiveTimeout = Timeout;
			Authenticate(client.GetStream(), Host);
		}

		/// <summary>
		/// Starts TLS over a socket that is already connected.
		/// </summary>
		public SSLStream(Socket Socket, int Timeout)
		{
			Socket.SendTimeout = Timeout;
			Socket.ReceiveTimeout = Timeout;
			// no host name is known here, so none is sent
			Authenticate(new NetworkStream(Socket, true), "");
		}

		private void Authenticate(Stream Inner, string Host)
		{
			stream = new SslStream(Inner, false, delegate { return true; });
			stream.AuthenticateAsClient(Host);
		}

		public override bool CanRead
		{
			get { return true; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override bool CanWrite
		{
			get { return true; }
		}

		public override long Length
		{
			get { throw new NotSupportedException(); }
		}

		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override void Flush()
		{
			stream.Flush();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return stream.Read(buffer, offset, count);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			stream.Write(buffer, offset, count);
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				stream.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
