#if NETFRAMEWORK
namespace System.Runtime.CompilerServices;

// Records and init accessors need this type, which .NET Framework does not ship.
internal static class IsExternalInit;
#endif
