using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// The exception record and context pointers passed to __FrameUnwindFilter.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct _EXCEPTION_POINTERS
{
}
