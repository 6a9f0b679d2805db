/*
 * Holds the loaded library and a single lazily created media manager as process-wide static state.
 * Initialize must succeed before GetMediaManager returns anything other than null. Shutdown drops
 * the manager, shuts the native module down and clears the library, so Initialize can load it
 * again.
 */
using System;

namespace AudioCapture.Media
{
    public class MediaModule
    {
        protected static Core.Library _Library;
        protected static MediaManager _mediaManager = null;

        public static Core.Library getLibrary()
        {
            return _Library;
        }
        public static bool Initialize(string libPath)
        {
            // A trailing separator is trimmed because LoadLibrary appends a backslash. A null or
            // empty path becomes the current directory.
            string libraryPath;
            if (String.IsNullOrEmpty(libPath))
            {
                libraryPath = ".";
            }
            else if (libPath.EndsWith("/") || libPath.EndsWith("\\"))
            {
                libraryPath = libPath.Substring(0, libPath.Length - 1);
            }
            else
            {
                libraryPath = libPath;
            }

            // Once a library is loaded, later calls return true without looking at the new path.
            if (_Library != null)
            {
                return true;
            }
            _Library = LoadLibrary(libraryPath);
            return null != _Library;
        }

        public static bool Shutdown()
        {
            if (_Library == null)
            {
                return false;
            }
            lock (Core.Library.Lock)
            {
                _mediaManager = null;
            }
            // ModuleShutdown runs outside the lock; if it returns a negative code, ThrowFailed
            // throws before _Library is cleared, so the module still counts as loaded.
            int hr = _Library.ModuleShutdown();
            Core.Base.ThrowFailed(hr);
            _Library = null;
            return true;
        }

        public static MediaManager GetMediaManager()
        {
            Core.Library dll = _Library;
            if (null == dll)
                return null;
            // The null check sits inside the lock, so concurrent callers create at most one
            // manager.
            lock (Core.Library.Lock)
            {
                if (null == _mediaManager)
                {
                    IntPtr p = IntPtr.Zero;
                    int hr = dll.MediaManager_CoCreate(ref p);
                    Core.Base.ThrowFailed(hr);
                    _mediaManager = new MediaManager(dll, p);
                }
            }

            return _mediaManager;
        }

        protected static Core.Library LoadLibrary(string libraryPath)
        {
            lock (Core.Library.Lock)
            {
                // Initialize has already trimmed a path such as C:\libs\ to C:\libs, which gives
                // C:\libs\AudioCaptureLib.dll here.
                string lib = libraryPath + "\\" + "AudioCaptureLib.dll";

                Core.Library l = Core.Library.Create(lib);
                int hr = l.ModuleInitialize();
                Core.Base.ThrowFailed(hr);

                return l;
            }
        }
    }
}
