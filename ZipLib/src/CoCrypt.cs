using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZipLib
{
	public interface CoCrypt
	{
		string Password { get; set; }
		void Encrypt(string source, string destination);
		void Decrypt(string source, string destination);
	}

	/// <summary>
	/// Encrypts a file with AES-256-CBC. The file is: marker "FSE1", 16-byte salt, 16-byte IV, the
	/// cipher text, then an HMAC-SHA256 of all that before it. Keys for both come from the
	/// password and the salt through Rfc2898DeriveBytes. Decrypt checks the marker and the MAC
	/// before it writes anything, so a wrong password or a foreign file throws.
	/// </summary>
	public class CoCryptClass : CoCrypt
	{
		private static readonly byte[] Marker = Encoding.ASCII.GetBytes("FSE1");
		private const int SaltSize = 16;
		private const int IvSize = 16;
		private const int MacSize = 32;
		private const int Iterations = 10000;

		private string m_password = "";
		public string Password
		{
			get
			{
				return m_password;
			}

			set
			{
				m_password = value;
			}
		}

		private void MakeKeys(byte[] salt, out byte[] aesKey, out byte[] macKey)
		{
			using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(m_password ?? "", salt, Iterations))
			{
				aesKey = kdf.GetBytes(32);
				macKey = kdf.GetBytes(32);
			}
		}

		public void Encrypt(string source, string destination)
		{
			byte[] salt = new byte[SaltSize];
			byte[] iv = new byte[IvSize];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(salt);
				rng.GetBytes(iv);
			}
			byte[] aesKey, macKey;
			MakeKeys(salt, out aesKey, out macKey);

			using (FileStream input = File.OpenRead(source))
			using (FileStream output = File.Create(destination))
			using (Aes aes = Aes.Create())
			using (HMACSHA256 hmac = new HMACSHA256(macKey))
			{
				// Everything written through mac lands in the file and in the HMAC.
				CryptoStream mac = new CryptoStream(output, hmac, CryptoStreamMode.Write);
				mac.Write(Marker, 0, Marker.Length);
				mac.Write(salt, 0, salt.Length);
				mac.Write(iv, 0, iv.Length);
				CryptoStream enc = new CryptoStream(mac, aes.CreateEncryptor(aesKey, iv), CryptoStreamMode.Write);
				input.CopyTo(enc);
				enc.FlushFinalBlock();
				if (!mac.HasFlushedFinalBlock)
					mac.FlushFinalBlock();
				output.Write(hmac.Hash, 0, MacSize);
			}
		}

		public void Decrypt(string source, string destination)
		{
			using (FileStream input = File.OpenRead(source))
			{
				long headSize = Marker.Length + SaltSize + IvSize;
				long bodySize = input.Length - headSize - MacSize;
				byte[] head = new byte[headSize];
				if (bodySize <= 0 || bodySize % 16 != 0 || ReadFull(input, head) != head.Length
					|| !Same(head, 0, Marker, Marker.Length))
					throw new CryptographicException("Not an encrypted archive: " + source);
				byte[] salt = new byte[SaltSize];
				byte[] iv = new byte[IvSize];
				Array.Copy(head, Marker.Length, salt, 0, SaltSize);
				Array.Copy(head, Marker.Length + SaltSize, iv, 0, IvSize);
				byte[] aesKey, macKey;
				MakeKeys(salt, out aesKey, out macKey);

				// First pass: the MAC over head and cipher text must match the stored one.
				using (HMACSHA256 hmac = new HMACSHA256(macKey))
				{
					hmac.TransformBlock(head, 0, head.Length, null, 0);
					CopyPart(input, bodySize, delegate(byte[] buf, int n) { hmac.TransformBlock(buf, 0, n, null, 0); });
					hmac.TransformFinalBlock(new byte[0], 0, 0);
					byte[] stored = new byte[MacSize];
					ReadFull(input, stored);
					if (!Same(hmac.Hash, 0, stored, MacSize))
						throw new CryptographicException("Wrong password or damaged archive: " + source);
				}

				// Second pass: decrypt.
				input.Position = headSize;
				using (FileStream output = File.Create(destination))
				using (Aes aes = Aes.Create())
				using (CryptoStream dec = new CryptoStream(output, aes.CreateDecryptor(aesKey, iv), CryptoStreamMode.Write))
				{
					CopyPart(input, bodySize, delegate(byte[] buf, int n) { dec.Write(buf, 0, n); });
				}
			}
		}

		private delegate void ChunkHandler(byte[] buf, int n);

		private static void CopyPart(Stream input, long count, ChunkHandler handler)
		{
			byte[] buf = new byte[81920];
			while (count > 0)
			{
				int n = input.Read(buf, 0, (int)Math.Min(buf.Length, count));
				if (n <= 0)
					throw new EndOfStreamException();
				handler(buf, n);
				count -= n;
			}
		}

		private static int ReadFull(Stream input, byte[] buf)
		{
			int total = 0;
			while (total < buf.Length)
			{
				int n = input.Read(buf, total, buf.Length - total);
				if (n <= 0)
					break;
				total += n;
			}
			return total;
		}

		private static bool Same(byte[] a, int offset, byte[] b, int count)
		{
			for (int i = 0; i < count; i++)
			{
				if (a[offset + i] != b[i])
					return false;
			}
			return true;
		}
	}
}
