using System;
using System.Runtime.InteropServices;
namespace msclr.interop
{
    /// <summary>
    /// Holds the native pointer _ptr and passes it to Module1.DeleteArray on disposal.
    /// </summary>
    internal class NativeMemoryHandle : context_node_base, IDisposable
    {
        private unsafe sbyte* _ptr;
        private unsafe void Release()
        {
            Module1.DeleteArray(_ptr);
        }

        private unsafe void ReleaseOnFinalize()
        {
            Module1.DeleteArray(_ptr);
        }

        /// <summary>
        /// Both branches end in the same Module1.DeleteArray call on _ptr.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Module1.DeleteArray(_ptr);
            }
            else
            {
                ReleaseOnFinalize();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

}
