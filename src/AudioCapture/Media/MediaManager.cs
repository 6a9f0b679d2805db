/*
 * Wraps the native media manager and turns property lists and managed handlers into the byte
 * blocks and callbacks its exports take. Creating a media source serializes the properties and
 * pins them for the native call. It passes ResultCallback wrappers for the result and source-ready
 * handlers, then builds and initializes the MediaSource, all under the shared library lock.
 * Failures from native calls surface as exceptions through ThrowFailed.
 */
using System;
using System.Collections.Generic;

using System.Runtime.InteropServices;
using CSharp.Library.Log;

namespace AudioCapture.Media
{
    public class MediaManager : Core.Base
    {
        [DllImport("AudioCaptureLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Initialize();

        delegate int OnResult(string text);
        OnResult m_fnOnResult;

        /// <summary>
        /// The pointer is attached, so the manager takes over the reference MediaManager_CoCreate
        /// returned; each instance also adds a handler that logs unhandled exceptions from anywhere
        /// in the AppDomain.
        /// </summary>
        internal MediaManager(Core.Library dll, IntPtr ptr)
            : base(dll, ptr)
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // An exception object that is not an Exception is logged as a new Exception carrying
            // its text.
            Logger.Instance.LogException(e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject.ToString()), String.Format("Exception occurred in {0}", sender.GetType().Name));
        }
        
        public MediaSource CreateMediaSourceBegin(
            IEnumerable<KeyValuePair<string, string>> properties,
            Core.FnOnResult fnResult, Core.FnOnResult fnSourceReady,
            Core.FnOnCompleteCallback fnResultComplete)
        {
            MediaSource ms = null;
            Core.ResultCallback resultCallback = new Core.ResultCallback(this, fnResult);
            Core.ResultCallback resultSourceReady = new Core.ResultCallback(this, fnSourceReady);
            m_fnOnResult = OnCoCreateMediaSourceCompleted;
            lock (Core.Library.Lock)
            {
                IntPtr p = IntPtr.Zero;
                byte[] rgb = SerializeProperties(properties);
                unsafe
                {
                    // fixed keeps the array from moving while the native call reads it.
                    fixed (byte* pChar = rgb)
                    {
                        uint cb = (uint)rgb.Length;
                        int hr = _dll._fnMediaSource_CoCreateBegin(
                            pChar, cb,
                            resultCallback,
                            resultSourceReady,
                            fnResultComplete
                            );
                        Core.Base.ThrowFailed(hr);
                    }
                }
                ms = new MediaSource(_dll, p);
                ms.Initialize();
            }

            return ms;
        }

        int OnCoCreateMediaSourceCompleted(String text)
        {
            return 0;
        }

        /// <summary>
        /// MediaSource and Base convert implicitly to their native pointers here. A negative result
        /// throws; any other result returns true only when it equals S_OK.
        /// </summary>
        public bool CreateMediaSourceEnd(MediaSource mediaSource, Core.Base result)
        {
            int hr = _dll.MediaSource_CoCreateEnd(_ptr, mediaSource, result);
            Core.Base.ThrowFailed(hr);
            return (S_OK == hr);
        }

        /// <summary>
        /// The result handler is wrapped and then converted through ResultCallback's completion
        /// operator, which moves its registration to the completion table.
        /// </summary>
        public void Close(MediaSource mediaSource, Core.FnOnResult fnResult)
        {
            Close(mediaSource, (Core.FnOnCompleteCallback)new Core.ResultCallback(this, fnResult));
        }
        public void Close(MediaSource mediaSource,  Core.FnOnCompleteCallback fnResult)
        {
            int hr = _dll.MediaSource_Close(fnResult);
            Core.Base.ThrowFailed(hr);
        }
        /// <summary>
        /// Each key and value is written as UTF-16 code units followed by a two-byte zero, so a
        /// pair costs 2 bytes per character plus 4. For key "ab" and value "c" that is 4+2+2+2 = 10
        /// bytes. An empty sequence yields an empty array. The sequence is enumerated twice, so it
        /// must yield the same pairs both times.
        /// </summary>
        protected byte[] SerializeProperties(IEnumerable<KeyValuePair<string, string>> properties)
        {
            int totlen = 0;
            foreach (KeyValuePair<string, string> kv in properties)
            {
                totlen += kv.Key.Length * 2;
                totlen += kv.Value.Length * 2;
                totlen += 4;
            }
            byte[] rgb = new byte[totlen];
            {
                int nPos = 0;
                foreach (KeyValuePair<string, string> kv in properties)
                {
                    char[] c = kv.Key.ToCharArray();
                    int cbStr = 2 * c.Length;
                    Buffer.BlockCopy(c, 0, rgb, nPos, cbStr);
                    nPos += cbStr;
                    Buffer.BlockCopy("\0".ToCharArray(), 0, rgb, nPos, 2);
                    nPos += 2;
                    c = kv.Value.ToCharArray();
                    cbStr = 2 * c.Length;
                    Buffer.BlockCopy(c, 0, rgb, nPos, cbStr);
                    nPos += cbStr;
                    Buffer.BlockCopy("\0".ToCharArray(), 0, rgb, nPos, 2);
                    nPos += 2;
                }
                return rgb;
            }
        }
    }
}
