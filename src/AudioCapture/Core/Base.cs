/*
 * Holds one native pointer together with the Library whose Base_Addref and Base_Release exports
 * manage its reference count. Constructors either attach to a reference the caller already owns or
 * add a new one. Disposal or finalization releases that reference and zeroes the field, so a
 * second release cannot happen.
 */
using System;
using System.Runtime.InteropServices;

namespace AudioCapture.Core
{
    public class Base : IDisposable
    {
        public const int S_OK = (0);
        public const int S_FALSE = (0);
        public const int E_UNEXPECTED = unchecked((int)0x8000FFFF);

        protected Library _dll;
        protected IntPtr _ptr;

        /// <summary>
        /// Only negative codes throw, so zero and any positive code pass; E_UNEXPECTED becomes
        /// negative through the unchecked cast and would throw.
        /// </summary>
        public static void ThrowFailed(int hr)
        {
            if (0 > hr)
                Marshal.ThrowExceptionForHR(hr);
        }

        internal Base(Library dll)
        {
            _dll = dll;
        }
        internal Base(Library dll, IntPtr ptr)
        {
            _dll = dll;
            _Attach(ptr);
        }
        /// <summary>
        /// With attach false the wrapper adds its own reference, so the caller keeps the one it
        /// passed in.
        /// </summary>
        internal Base(Library dll, IntPtr ptr, bool attach)
        {
            _dll = dll;
            if (attach)
            {
                _Attach(ptr);
                return;
            }
            _ptr = ptr;
            _dll.Addref(_ptr);
        }
        internal Base(Library dll, string text, bool attach)
        {
            _dll = dll;
        }
        /// <summary>
        /// A copy shares the pointer but holds its own reference, which it releases separately.
        /// </summary>
        internal Base(Base b)
        {
            _dll = b._dll;
            if (IntPtr.Zero != b._ptr)
            {
                _ptr = b._ptr;
                _dll.Addref(_ptr);
            }
        }

        ~Base()
        {
            Dispose();
        }
        protected void _Dispose()
        {
            lock (this)
            {
                if (IntPtr.Zero != _ptr)
                {
                    _dll.Release(_ptr);
                    _ptr = IntPtr.Zero;
                }
            }
        }
        /// <summary>
        /// Any pointer already held is released before the new one is stored; the new pointer is
        /// taken over without adding a reference.
        /// </summary>
        protected void _Attach(IntPtr ptr)
        {
            lock (this)
            {
                if (IntPtr.Zero != _ptr)
                {
                    _dll.Release(_ptr);
                    _ptr = IntPtr.Zero;
                }
                _ptr = ptr;
            }
        }

        public virtual void Dispose()
        {
            _Dispose();
            GC.SuppressFinalize(this);
        }

        public Library Library
        {
            get { return _dll; }
        }

        public static implicit operator IntPtr(Base b)
        {
            return b._ptr;
        }
    }
}
