// Stand-in for LumiSoft.Net written for this project (FTPSync): an SMTP client over TCP_Client's
// connection, the protocol spoken by MailKit's SmtpClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using LumiSoft.Net.TCP;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace LumiSoft.Net.SMTP.Client
{
	/// <summary>
	/// SMTP client. MailFrom and RcptTo collect the envelope; BeginSendMessage sends the message
	/// with that envelope.
	/// </summary>
	public class SMTP_Client : TCP_Client
	{
		private SmtpClient m_pSmtp;
		private MailboxAddress m_pFrom;
		private readonly List<MailboxAddress> m_pRecipients = new List<MailboxAddress>();

		/// <summary>Connects (plain or implicit SSL) and reads the server greeting.</summary>
		public override void Connect(string host, int port, bool ssl)
		{
			base.Connect(host, port, ssl);
			try
			{
				m_pSmtp = new SmtpClient();
				m_pSmtp.Connect(Stream, host, port, SecureSocketOptions.None);
			}
			catch
			{
				Disconnect();
				throw;
			}
		}

		public override bool IsConnected
		{
			get { return base.IsConnected && m_pSmtp != null && m_pSmtp.IsConnected; }
		}

		/// <summary>Logs in. A refused login leaves IsAuthenticated false; other errors throw.</summary>
		public void Authenticate(string userName, string password)
		{
			if (!IsConnected)
			{
				throw new InvalidOperationException("SMTP client is not connected.");
			}
			try
			{
				m_pSmtp.Authenticate(userName, password);
			}
			catch (AuthenticationException)
			{
			}
		}

		public bool IsAuthenticated
		{
			get { return m_pSmtp != null && m_pSmtp.IsAuthenticated; }
		}

		/// <summary>Starts a new envelope from the given sender. The size is not needed here.</summary>
		public void MailFrom(string from, long messageSize)
		{
			m_pFrom = new MailboxAddress(string.Empty, from);
			m_pRecipients.Clear();
		}

		/// <summary>Adds an envelope recipient.</summary>
		public void RcptTo(string to)
		{
			m_pRecipients.Add(new MailboxAddress(string.Empty, to));
		}

		/// <summary>
		/// Starts sending the message in stream with the envelope of MailFrom/RcptTo. callback, if any,
		/// gets the result once it is completed; its AsyncState is state.
		/// </summary>
		public IAsyncResult BeginSendMessage(Stream stream, AsyncCallback callback, object state)
		{
			if (m_pFrom == null)
			{
				throw new InvalidOperationException("MailFrom must be called first.");
			}
			MimeMessage message = MimeMessage.Load(stream);
			MailboxAddress from = m_pFrom;
			MailboxAddress[] recipients = m_pRecipients.ToArray();
			SendResult result = new SendResult(state);
			ThreadPool.QueueUserWorkItem(delegate
			{
				Exception error = null;
				try
				{
					m_pSmtp.Send(message, from, recipients);
				}
				catch (Exception x)
				{
					error = x;
				}
				result.Complete(error, callback);
			});
			return result;
		}

		/// <summary>Waits for the send to finish; throws the error it ended with, if any.</summary>
		public void EndSendMessage(IAsyncResult asyncResult)
		{
			SendResult result = asyncResult as SendResult;
			if (result == null)
			{
				throw new ArgumentException("Not a result of BeginSendMessage.", "asyncResult");
			}
			result.AsyncWaitHandle.WaitOne();
			if (result.m_pError != null)
			{
				throw result.m_pError;
			}
		}

		/// <summary>Says QUIT and closes the connection.</summary>
		public override void Disconnect()
		{
			if (m_pSmtp != null)
			{
				try
				{
					if (m_pSmtp.IsConnected)
					{
						m_pSmtp.Disconnect(true);
					}
				}
				finally
				{
					m_pSmtp.Dispose();
					m_pSmtp = null;
					base.Disconnect();
				}
			}
			else
			{
				base.Disconnect();
			}
		}

		/// <summary>The IAsyncResult of BeginSendMessage.</summary>
		private sealed class SendResult : IAsyncResult
		{
			private readonly object m_pState;
			private readonly ManualResetEvent m_pDone = new ManualResetEvent(false);
			private volatile bool m_IsCompleted;
			internal Exception m_pError;

			internal SendResult(object state)
			{
				m_pState = state;
			}

			// Completed before the callback runs, signalled after it, so a waiter sees the
			// callback's output first.
			internal void Complete(Exception error, AsyncCallback callback)
			{
				m_pError = error;
				m_IsCompleted = true;
				try
				{
					if (callback != null)
					{
						callback(this);
					}
				}
				finally
				{
					m_pDone.Set();
				}
			}

			public object AsyncState
			{
				get { return m_pState; }
			}

			public WaitHandle AsyncWaitHandle
			{
				get { return m_pDone; }
			}

			public bool CompletedSynchronously
			{
				get { return false; }
			}

			public bool IsCompleted
			{
				get { return m_IsCompleted; }
			}
		}
	}
}
