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

        /// <summary>
        /// Converts the string to null-terminated multibyte text in native memory (sized by a first
        /// WideCharToMultiByte call, filled by a second) and stores its address in _to_object; that
        /// address stays valid only until disposal.
        /// </summary>
        public unsafe NativeMemoryHandle(sbyte** _to_object, string _from_object)
        {
            details.char_buffer _buffer;
            fixed (char* _wide = _from_object)
            {
                int _size = Module1.WideCharToMultiByte(0u, 0u, _wide, _from_object.Length, null, 0, null, null);
                Module1.AllocateBuffer(&_buffer, (uint)_size + 1u);
                Module1.WideCharToMultiByte(0u, 0u, _wide, _from_object.Length, Module1.GetBuffer(&_buffer), _size, null, null);
                Module1.GetBuffer(&_buffer)[_size] = 0;
            }
            _ptr = Module1.ReleaseBuffer(&_buffer);
            *_to_object = _ptr;
        }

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
