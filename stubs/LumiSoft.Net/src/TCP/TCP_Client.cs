// Stand-in for LumiSoft.Net written for this project (FTPSync): a TCP client connection, plain or
// with implicit SSL, whose stream a protocol client (SMTP_Client) talks over.
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;

namespace LumiSoft.Net.TCP
{
	/// <summary>A TCP connection to a server, optionally wrapped in SSL from the start.</summary>
	public class TCP_Client : IDisposable
	{
		private TcpClient m_pTcpClient;
		private Stream m_pStream;

		/// <summary>
		/// Connects to host:port; with ssl, negotiates SSL at once. Any server certificate is
		/// accepted, so self-signed certificates work.
		/// </summary>
		public virtual void Connect(string host, int port, bool ssl)
		{
			if (m_pTcpClient != null)
			{
				throw new InvalidOperationException("TCP client is already connected.");
			}
			TcpClient client = new TcpClient();
			try
			{
				client.Connect(host, port);
				Stream stream = client.GetStream();
				if (ssl)
				{
					SslStream sslStream = new SslStream(stream, false, delegate { return true; });
					sslStream.AuthenticateAsClient(host);
					stream = sslStream;
				}
				m_pTcpClient = client;
				m_pStream = stream;
			}
			catch
			{
				client.Close();
				throw;
			}
		}

		/// <summary>Closes the connection; does nothing if not connected.</summary>
		public virtual void Disconnect()
		{
			if (m_pStream != null)
			{
				m_pStream.Dispose();
				m_pStream = null;
			}
			if (m_pTcpClient != null)
			{
				m_pTcpClient.Close();
				m_pTcpClient = null;
			}
		}

		public virtual void Dispose()
		{
			Disconnect();
		}

		public virtual bool IsConnected
		{
			get { return m_pTcpClient != null && m_pTcpClient.Connected; }
		}

		/// <summary>The connection's stream (the SSL stream when connected with SSL).</summary>
		protected Stream Stream
		{
			get { return m_pStream; }
		}
	}
}
