namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// The compression method.
	/// </summary>
	public enum CompressionMethod
	{
		/// <summary>
		/// The entry is decompressed as is.  This means that no compression has been used.
		/// </summary>
		Stored				=  0,
		/// <summary>
		/// The entry has been compressed with deflation.
		/// </summary>
		Deflated			=  8,
		/// <summary>
		/// Deflate64 (also called Enhanced Deflate).
		/// </summary>
		Deflate64			=  9,
		/// <summary>
		/// BZip2
		/// </summary>
		BZip2				= 11,
		/// <summary>
		/// The Value WinZipAES
		/// </summary>
		WinZipAES           = 99,
	}
}
