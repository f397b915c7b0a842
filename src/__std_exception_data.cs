using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// The message pointer and ownership flag of a native std::exception.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct __std_exception_data
{
}
