using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Holds a GCHandle to the module's load error message in its first word (Get/SetErrorMessage).
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct gcroot
{
}
