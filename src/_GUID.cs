using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// A native GUID: a 4-byte field, two 2-byte fields, then 8 single bytes (see ToManagedGuid).
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct _GUID
{
}
