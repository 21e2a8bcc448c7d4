using System.Runtime.CompilerServices;

// Lets the shared test project reach the internal Gmail class.
[assembly: InternalsVisibleTo("FTPSync.Tests")]
