/*
 * Converts strings to native text whose lifetime is tied to the context. Each conversion adds a
 * handle to a list, and Dispose walks that list from first to last, disposing every entry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
namespace msclr.interop
{
    internal class marshal_context : IDisposable
    {
        /// <summary>
        /// Only entries that implement IDisposable are cleaned up; others stay in the list
        /// untouched.
        /// </summary>
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

        /// <summary>
        /// Converts the string to native multibyte text that this context frees on Dispose.
        /// </summary>
        public unsafe sbyte* marshal_as(string _from_object)
        {
            sbyte* _ret;
            // The handle writes the native address into _ret during construction, so the pointer
            // is valid as soon as it returns and until the context is disposed.
            _clean_up_list.AddLast(new NativeMemoryHandle(&_ret, _from_object));
            return _ret;
        }

        private void CleanUp() 
        {
            IDisposable clean_up_node;
            var it_end = _clean_up_list.GetEnumerator();
            if (it_end.MoveNext())
            {
                do
                {
                    clean_up_node = it_end.Current as IDisposable;
                    if (clean_up_node != null)
                    {
                        clean_up_node.Dispose();
                    }
                }
                while (it_end.MoveNext());
            }
        }

        /// <summary>
        /// With disposing false nothing is released; only Dispose() frees the native strings.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                CleanUp();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
