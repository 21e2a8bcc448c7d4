// Stand-in for LumiSoft.Net written for this project (FTPSync): RFC 2047 encoded-words, the bytes
// Q-encoded by MimeKit's QEncoder (or base64).
using System;
using System.Collections.Generic;
using System.Text;
using MimeKit.Encodings;

namespace LumiSoft.Net.MIME
{
	/// <summary>The encoding of an encoded-word.</summary>
	public enum MIME_EncodedWordEncoding
	{
		Q,
		B,
	}

	/// <summary>Encodes header text as RFC 2047 encoded-words in one encoding and charset.</summary>
	public class MIME_Encoding_EncodedWord
	{
		// RFC 2047 allows 75 characters for an encoded-word and 76 for a line holding one; 66 leaves
		// room for a header name such as "Subject: " on the first line.
		private const int MaxWordLength = 66;

		private readonly MIME_EncodedWordEncoding m_Encoding;
		private readonly Encoding m_pCharset;

		public MIME_Encoding_EncodedWord(MIME_EncodedWordEncoding encoding, Encoding charset)
		{
			m_Encoding = encoding;
			m_pCharset = charset;
		}

		/// <summary>
		/// Returns text unchanged if it is printable ASCII, else as encoded-words separated by spaces.
		/// </summary>
		internal string Encode(string text)
		{
			bool ascii = true;
			foreach (char c in text)
			{
				if (c < 0x20 || c > 0x7e)
				{
					ascii = false;
				}
			}
			if (ascii)
			{
				return text;
			}

			// Each word takes as many characters as fit; a surrogate pair is never split.
			List<string> words = new List<string>();
			int start = 0;
			while (start < text.Length)
			{
				string word = null;
				int end = start;
				while (end < text.Length)
				{
					int next = end + (char.IsHighSurrogate(text[end]) && end + 1 < text.Length ? 2 : 1);
					string candidate = EncodeWord(text.Substring(start, next - start));
					if (word != null && candidate.Length > MaxWordLength)
					{
						break;
					}
					word = candidate;
					end = next;
				}
				words.Add(word);
				start = end;
			}
			return string.Join(" ", words);
		}

		private string EncodeWord(string text)
		{
			byte[] bytes = m_pCharset.GetBytes(text);
			string encoded;
			if (m_Encoding == MIME_EncodedWordEncoding.Q)
			{
				QEncoder encoder = new QEncoder(QEncodeMode.Text);
				byte[] output = new byte[encoder.EstimateOutputLength(bytes.Length)];
				int length = encoder.Flush(bytes, 0, bytes.Length, output);
				encoded = Encoding.ASCII.GetString(output, 0, length);
			}
			else
			{
				encoded = Convert.ToBase64String(bytes);
			}
			return "=?" + m_pCharset.WebName + "?" + m_Encoding + "?" + encoded + "?=";
		}
	}
}
