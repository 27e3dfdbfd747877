using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// HttpHost binds its certificate with this id as the appid.
[assembly: Guid("3f6b8f2e-5c1d-4b7a-9e0f-2a8d4c6e1b57")]
[assembly: InternalsVisibleTo("Tests")]
