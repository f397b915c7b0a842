using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
    /// <summary>
    /// A narrow string: a 16-byte inline buffer (or a heap pointer in its first word), the length at offset 16 and the capacity at offset 20.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    internal struct basic_string
    {
    }
}
