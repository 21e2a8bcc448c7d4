// Stand-in for LumiSoft.Net written for this project (FTPSync): an RFC 5322 message whose
// ToByte builds a MimeKit MimeMessage and writes it out.
using System;
using System.IO;
using System.Text;
using LumiSoft.Net.MIME;
using MimeKit;

namespace LumiSoft.Net.Mail
{
	/// <summary>A mail message: the headers gmail sets and a MIME body.</summary>
	public class Mail_Message : MIME_Message
	{
		public string MimeVersion { get; set; }
		public DateTime Date { get; set; }
		public string MessageID { get; set; }
		public Mail_t_MailboxList From { get; set; }
		public Mail_t_AddressList To { get; set; }
		public string Subject { get; set; }

		/// <summary>
		/// Returns the message as bytes with CRLF line ends. The subject is written as encoded-words
		/// of headerWordEncoder; addresses and parameters (such as attachment file names) that need
		/// it are encoded in headerParmetersCharset.
		/// </summary>
		public byte[] ToByte(MIME_Encoding_EncodedWord headerWordEncoder, Encoding headerParmetersCharset)
		{
			MimeMessage message = new MimeMessage();
			if (MimeVersion != null)
			{
				message.MimeVersion = Version.Parse(MimeVersion);
			}
			message.Date = Date;
			if (MessageID != null)
			{
				message.MessageId = MessageID;
			}
			if (From != null)
			{
				message.From.AddRange(From.m_pList);
			}
			if (To != null)
			{
				foreach (Mail_t_Address address in To.m_pList)
				{
					message.To.Add(address.ToInternetAddress());
				}
			}
			foreach (InternetAddress address in message.From.Mailboxes)
			{
				address.Encoding = headerParmetersCharset;
			}
			foreach (InternetAddress address in message.To.Mailboxes)
			{
				address.Encoding = headerParmetersCharset;
			}
			if (Subject != null)
			{
				message.Headers[HeaderId.Subject] = headerWordEncoder.Encode(Subject);
			}
			if (Body != null)
			{
				message.Body = Body.ToMimeEntity();
			}
			foreach (MimeEntity entity in message.BodyParts)
			{
				foreach (Parameter parameter in entity.ContentType.Parameters)
				{
					parameter.Encoding = headerParmetersCharset;
				}
				if (entity.ContentDisposition != null)
				{
					foreach (Parameter parameter in entity.ContentDisposition.Parameters)
					{
						parameter.Encoding = headerParmetersCharset;
					}
				}
			}

			FormatOptions options = FormatOptions.Default.Clone();
			options.NewLineFormat = NewLineFormat.Dos;
			using (MemoryStream stream = new MemoryStream())
			{
				message.WriteTo(options, stream);
				return stream.ToArray();
			}
		}
	}
}
