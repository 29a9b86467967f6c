using System.Runtime.CompilerServices;

// The connection types are internal; the tests drive them directly.
[assembly: InternalsVisibleTo("Goldfish.Tests")]
