using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("FTPSync.Tests")]
