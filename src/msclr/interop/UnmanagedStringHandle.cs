/*
 * Copies a string into UTF-16 text in unmanaged global memory, gives the caller its address
 * through _to_object, and frees it on Dispose.
 */
using System;
using System.Runtime.InteropServices;
namespace msclr.interop
{
    internal class UnmanagedStringHandle : context_node_base, IDisposable
    {
        private IntPtr _ip;

        public unsafe UnmanagedStringHandle(char** _to_object, string _from_object)
        {
            // The buffer is null-terminated and must be freed with FreeHGlobal, which FreeString
            // does.
            IntPtr _ip = Marshal.StringToHGlobalUni(_from_object);
            this._ip = _ip;
            *_to_object = (char*)((IntPtr)this._ip).ToPointer();
        }

        private void Release()
        {
            FreeString();
        }
        private void FreeString()
        {
            // A zero handle is skipped.
            if (_ip != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_ip);
            }
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                FreeString();
            }
            else
            {
                FreeString();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

}
