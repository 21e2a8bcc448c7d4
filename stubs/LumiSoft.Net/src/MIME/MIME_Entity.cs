// Stand-in for LumiSoft.Net written for this project (FTPSync): MIME entities, each turned into a
// MimeKit MimeEntity when the message is written.
using System.IO;
using MimeKit;

namespace LumiSoft.Net.MIME
{
	/// <summary>A MIME entity; its Body decides its content type and content.</summary>
	public class MIME_Entity
	{
		public MIME_b Body { get; set; }
	}

	/// <summary>A MIME message.</summary>
	public class MIME_Message : MIME_Entity
	{
		/// <summary>
		/// Makes an attachment entity from the file at path, read now: base64, content type guessed
		/// from the file name extension, disposition attachment with the file's name.
		/// </summary>
		public static MIME_Entity CreateAttachment(string file)
		{
			MimePart part = new MimePart(MimeTypes.GetMimeType(file));
			part.Content = new MimeContent(new MemoryStream(File.ReadAllBytes(file)));
			part.ContentDisposition = new ContentDisposition(ContentDisposition.Attachment);
			part.ContentTransferEncoding = ContentEncoding.Base64;
			part.FileName = Path.GetFileName(file);

			MIME_Entity entity = new MIME_Entity();
			entity.Body = new MIME_b_Part(part);
			return entity;
		}
	}
}
