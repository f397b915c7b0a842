/*
 * Mirrors an 8-byte native exception_ptr whose copying and destruction are done by native helper
 * functions.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
    /// <summary>
    /// The fixed size of 8 keeps the managed layout the same size as the native object the helpers
    /// work on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct exception_ptr
    {
        [SpecialName]
        public static unsafe void CopyFrom(exception_ptr* target, exception_ptr* source)
        {
            Module1.__ExceptionPtrCopy(target, source);
        }

        [SpecialName]
        public static unsafe void Destroy(exception_ptr* target)
        {
            Module1.__ExceptionPtrDestroy(target);
        }
    }
}
