using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// The native throw information passed to _CxxThrowException.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct _s__ThrowInfo
{
}
