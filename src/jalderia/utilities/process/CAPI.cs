/*
 * Loads a native DLL through kernel32 and fills delegate fields with its exports by name. A
 * subclass marks each field with LibraryImport. Initialize loads the library, then walks the
 * fields of the given object, turning each export's address into a delegate of the field's type.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace jalderia.utilities.process
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class LibraryImportAttribute : Attribute
    {
        protected string _name;
        public LibraryImportAttribute(string name)
        {
            _name = name;
        }
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
    }

    public class LibraryImport
    {
        protected IntPtr _handle;

        [DllImport("Kernel32", EntryPoint="LoadLibrary", SetLastError=true)]
        protected static extern IntPtr LoadLibrary(string lib);
        [DllImport("Kernel32", EntryPoint="FreeLibrary")]
        protected static extern bool FreeLibrary(IntPtr handle);
        [DllImport("Kernel32", EntryPoint="GetProcAddress", SetLastError=true)]
        protected static extern IntPtr GetProcAddress(
            IntPtr handle,
            string name);

        /// <summary>
        /// A second load on the same instance throws InvalidOperationException; a failed load turns
        /// the last Win32 error into an HRESULT and throws it.
        /// </summary>
        protected void _LoadLibrary(string lib)
        {
            if (IntPtr.Zero != _handle)
                throw new System.InvalidOperationException();
            _handle = LoadLibrary(lib);
            if (IntPtr.Zero == _handle)
            {
                int hr = Marshal.GetHRForLastWin32Error();
                Marshal.ThrowExceptionForHR(hr);
            }
        }

        protected void _LoadFunctions(object o, BindingFlags flags)
        {
            FieldInfo[] fields = o.GetType().GetFields(flags);
            foreach (FieldInfo field in fields)
            {
                // AllowMultiple is false, so each field yields at most one name.
                object[] attrs = field.GetCustomAttributes(typeof(LibraryImportAttribute), true);
                foreach (LibraryImportAttribute attr in attrs)
                {
                    _AssignFunction(o, field, attr.Name);
                }
            }
        }
        /// <summary>
        /// A missing export throws at once, so binding stops at the first name the DLL does not
        /// export, and later fields stay unset.
        /// </summary>
        protected void _AssignFunction(object o, FieldInfo fi, string name)
        {
            IntPtr p = GetProcAddress(_handle, name);
            if (IntPtr.Zero == p)
            {
                int hr = Marshal.GetHRForLastWin32Error();
                Marshal.ThrowExceptionForHR(hr);
            }
            object d = Marshal.GetDelegateForFunctionPointer(p, fi.FieldType);
            fi.SetValue(o, d);
        }
        /// <summary>
        /// The library must load before fields can be bound, since GetProcAddress needs the handle.
        /// </summary>
        protected void Initialize(object o, string lib, BindingFlags flags)
        {
            _LoadLibrary(lib);
            _LoadFunctions(o, flags);
        }

        ~LibraryImport()
        {

        }
    }
}
