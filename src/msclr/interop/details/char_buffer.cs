using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace msclr.interop.details
{
    /// <summary>
    /// A char buffer owned through its pointer in the first word: AllocateBuffer, GetBuffer,
    /// ReleaseBuffer and FreeBuffer in Module1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct char_buffer
    {
    }
}
