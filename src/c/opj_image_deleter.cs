using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace c
{
    /// <summary>
    /// Stateless deleter handed to Module1.DeleteImage.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    [NativeCppClass]
    internal struct opj_image_deleter
    {
    }
}
