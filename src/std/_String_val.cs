using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
    /// <summary>
    /// A string's value: the buffer (_Bxty), the length at offset 16 and the capacity at offset 20.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    internal struct _String_val
    {
        /// <summary>
        /// 16 bytes: the characters inline, or a heap pointer in the first word.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 16)]
        [NativeCppClass]
        internal struct _Bxty
        {
        }
    }
}
