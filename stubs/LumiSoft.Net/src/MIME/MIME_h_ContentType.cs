// Stand-in for LumiSoft.Net written for this project (FTPSync): the content-type header value,
// media type names, transfer encoding names and Message-ID making, as gmail uses them.
using MimeKit.Utils;

namespace LumiSoft.Net.MIME
{
	/// <summary>A Content-Type value: media type and boundary parameter.</summary>
	public class MIME_h_ContentType
	{
		/// <param name="mediaType">Such as "multipart/mixed".</param>
		public MIME_h_ContentType(string mediaType)
		{
			m_MediaType = mediaType;
		}

		internal readonly string m_MediaType;

		public string Param_Boundary { get; set; }
	}

	/// <summary>Media type names.</summary>
	public static class MIME_MediaTypes
	{
		public static class Multipart
		{
			public const string mixed = "multipart/mixed";
			public const string alternative = "multipart/alternative";
		}

		public static class Text
		{
			public const string plain = "text/plain";
			public const string html = "text/html";
		}
	}

	/// <summary>Content-Transfer-Encoding names.</summary>
	public static class MIME_TransferEncodings
	{
		public const string QuotedPrintable = "quoted-printable";
	}

	public static class MIME_Utils
	{
		/// <summary>Returns a new unique Message-ID, "&lt;id@host&gt;".</summary>
		public static string CreateMessageID()
		{
			return "<" + MimeUtils.GenerateMessageId() + ">";
		}
	}
}
