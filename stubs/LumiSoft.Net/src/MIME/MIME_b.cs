// Stand-in for LumiSoft.Net written for this project (FTPSync): MIME bodies (text, multipart and
// the attachment part), each building the matching MimeKit entity.
using System;
using System.Collections.Generic;
using System.Text;
using MimeKit;
using MimeKit.Utils;

namespace LumiSoft.Net.MIME
{
	/// <summary>Base of the MIME bodies.</summary>
	public abstract class MIME_b
	{
		internal abstract MimeEntity ToMimeEntity();
	}

	/// <summary>A body that is a ready MimeKit part (used for attachments).</summary>
	internal class MIME_b_Part : MIME_b
	{
		private readonly MimePart m_pPart;

		internal MIME_b_Part(MimePart part)
		{
			m_pPart = part;
		}

		internal override MimeEntity ToMimeEntity()
		{
			return m_pPart;
		}
	}

	/// <summary>A text/* body.</summary>
	public class MIME_b_Text : MIME_b
	{
		private readonly TextPart m_pPart;

		/// <param name="mediaType">Such as "text/plain".</param>
		public MIME_b_Text(string mediaType)
		{
			m_pPart = new TextPart(ContentType.Parse(mediaType).MediaSubtype);
		}

		/// <summary>Sets the text, stored in charset and written with the given transfer encoding.</summary>
		public void SetText(string transferEncoding, Encoding charset, string text)
		{
			ContentEncoding encoding;
			if (!MimeUtils.TryParse(transferEncoding, out encoding))
			{
				throw new ArgumentException("Unknown transfer encoding '" + transferEncoding + "'.", "transferEncoding");
			}
			m_pPart.SetText(charset, text);
			m_pPart.ContentTransferEncoding = encoding;
		}

		internal override MimeEntity ToMimeEntity()
		{
			return m_pPart;
		}
	}

	/// <summary>A multipart/* body; its boundary is the Param_Boundary of the content type given.</summary>
	public abstract class MIME_b_Multipart : MIME_b
	{
		private readonly MIME_h_ContentType m_pContentType;
		private readonly List<MIME_Entity> m_pBodyParts = new List<MIME_Entity>();

		protected MIME_b_Multipart(MIME_h_ContentType contentType)
		{
			m_pContentType = contentType;
		}

		public List<MIME_Entity> BodyParts
		{
			get { return m_pBodyParts; }
		}

		internal override MimeEntity ToMimeEntity()
		{
			Multipart multipart = new Multipart(ContentType.Parse(m_pContentType.m_MediaType).MediaSubtype);
			if (m_pContentType.Param_Boundary != null)
			{
				multipart.Boundary = m_pContentType.Param_Boundary;
			}
			foreach (MIME_Entity entity in m_pBodyParts)
			{
				multipart.Add(entity.Body.ToMimeEntity());
			}
			return multipart;
		}
	}

	/// <summary>A multipart/mixed body.</summary>
	public class MIME_b_MultipartMixed : MIME_b_Multipart
	{
		public MIME_b_MultipartMixed(MIME_h_ContentType contentType) : base(contentType)
		{
		}
	}

	/// <summary>A multipart/alternative body.</summary>
	public class MIME_b_MultipartAlternative : MIME_b_Multipart
	{
		public MIME_b_MultipartAlternative(MIME_h_ContentType contentType) : base(contentType)
		{
		}
	}
}
