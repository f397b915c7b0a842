using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// The C runtime's FILE, used only through pointers from fopen_s, fread and fclose.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct _iobuf
{
}
