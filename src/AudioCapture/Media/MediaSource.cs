/*
 * Wraps a native media source handle, turning its frame and status callbacks into .NET events and
 * forwarding recording and query calls to the native library through _dll. Initialize registers
 * two delegates with the native library and also stores them in a static dictionary, which keeps
 * them reachable while native code may still call them. Dispose runs the base Dispose and then
 * drops those references. Native frame callbacks bump a frame counter under the instance lock and
 * then feed both frame events. Every native call's HRESULT goes through ThrowFailed, and the
 * recording methods return true only for S_OK.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Interop.Core;
using dramevanWorkerManager.Media;
namespace AudioCapture.Media
{
    public class MediaSource : Core.Base
    {
        /// <summary>
        /// Subscribers get a new MediaFrame built from the payload for every frame.
        /// </summary>
        public delegate void tFnOnFrameHandler(MediaFrame frame);
        /// <summary>
        /// Subscribers get the raw payload exactly as the native callback passed it.
        /// </summary>
        public delegate void tFnOnFrame(BaseInterface payload);
        public delegate void tFnOnStatus(bool error, uint code, string message);

        /// <summary>
        /// These fields hold the delegates passed to native code, so UnRegisterWin32Callbacks can
        /// find the same instances as dictionary keys.
        /// </summary>
        private Core.Library.tFnOnFrame _fnOnFrame;
        private Core.Library.tFnOnStatusMessage _fnOnStatus;

        protected IntPtr _pSink;

        #region Private
        /// <summary>
        /// Shared by every instance and locked during registration and removal. Each key is a
        /// delegate held by native code, and its value is the source that owns it.
        /// </summary>
        static private Dictionary<Delegate, MediaSource> _callbackKeepAlive 
            = new Dictionary<Delegate, MediaSource>();

        tFnOnFrameHandler eOnFrameHandlerInternal;
        /// <summary>
        /// Add and remove are lock-free: each reads the current list, builds a new one and swaps it
        /// in only if the field has not changed in the meantime.
        /// </summary>
        public event tFnOnFrameHandler eOnFrameHandler
        {
            add
            {
                tFnOnFrameHandler initial;
                tFnOnFrameHandler comparand;
                do
                {
                    comparand = eOnFrameHandlerInternal;
                    tFnOnFrameHandler combined = (tFnOnFrameHandler)Delegate.Combine(comparand, value);
                    // CompareExchange returns the value it found. If that differs from comparand,
                    // another thread changed the list, so the loop rebuilds from the newer list.
                    initial = System.Threading.Interlocked.CompareExchange(ref eOnFrameHandlerInternal, combined, comparand);
                }
                while (initial != comparand);
            }
            remove
            {
                tFnOnFrameHandler initial;
                tFnOnFrameHandler comparand;
                do
                {
                    comparand = eOnFrameHandlerInternal;
                    // Removing the last handler leaves the field null, which _OnFrame checks
                    // before calling.
                    tFnOnFrameHandler removed = (tFnOnFrameHandler)Delegate.Remove(comparand, value);
                    initial = System.Threading.Interlocked.CompareExchange(ref eOnFrameHandlerInternal, removed, comparand);
                }
                while (initial != comparand);
            }
        }


        tFnOnFrame eOnFrameInternal;
        /// <summary>
        /// Uses the same compare-exchange pattern as eOnFrameHandler.
        /// </summary>
        public event tFnOnFrame eOnFrame
        {
            add
            {
                tFnOnFrame initial;
                tFnOnFrame comparand;
                do
                {
                    comparand = eOnFrameInternal;
                    tFnOnFrame combined = (tFnOnFrame)Delegate.Combine(comparand, value);
                    initial = System.Threading.Interlocked.CompareExchange(ref eOnFrameInternal, combined, comparand);
                }
                while (initial != comparand);
            }
            remove
            {
                tFnOnFrame initial;
                tFnOnFrame comparand;
                do
                {
                    comparand = eOnFrameInternal;
                    tFnOnFrame removed = (tFnOnFrame)Delegate.Remove(comparand, value);
                    initial = System.Threading.Interlocked.CompareExchange(ref eOnFrameInternal, removed, comparand);
                }
                while (initial != comparand);
            }
        }

        tFnOnStatus eOnStatusInternal;
        /// <summary>
        /// Uses the same compare-exchange pattern as eOnFrameHandler.
        /// </summary>
        public event tFnOnStatus eOnStatus
        {
            add
            {
                tFnOnStatus initial;
                tFnOnStatus comparand;
                do
                {
                    comparand = eOnStatusInternal;
                    tFnOnStatus combined = (tFnOnStatus)Delegate.Combine(comparand, value);
                    initial = System.Threading.Interlocked.CompareExchange(ref eOnStatusInternal, combined, comparand);
                }
                while (initial != comparand);
            }
            remove
            {
                tFnOnStatus initial;
                tFnOnStatus comparand;
                do
                {
                    comparand = eOnStatusInternal;
                    tFnOnStatus removed = (tFnOnStatus)Delegate.Remove(comparand, value);
                    initial = System.Threading.Interlocked.CompareExchange(ref eOnStatusInternal, removed, comparand);
                }
                while (initial != comparand);
            }
        }
        #endregion // Private

        /// <summary>
        /// No callbacks are registered yet; events fire only after Initialize.
        /// </summary>
        public MediaSource(Core.Library dll, System.IntPtr ptr) : base(dll, ptr) { frameCount = 0; }

        public override void Dispose()
        {
            base.Dispose();
            // Only removes the managed references; the native side receives no call here.
            UnRegisterWin32Callbacks();
        }

        internal void Initialize()
        {
            RegisterWin32Callbacks();
        }

        protected unsafe void RegisterWin32Callbacks()
        {

            lock (_callbackKeepAlive)
            {

                // Converting the method groups creates the delegate instances that native code
                // will hold.
                _fnOnFrame = _OnFrame;
                _fnOnStatus = _OnStatusMessage;

                // The entries are added before the native calls, so the delegates are already
                // rooted when native code first invokes them.
                _callbackKeepAlive[_fnOnFrame] = this;
                _callbackKeepAlive[_fnOnStatus] = this;

                // Both callbacks are handed to the native library.
                int hr = _dll.MediaSource_AddCallback(_fnOnFrame);
                ThrowFailed(hr);
                hr = _dll.MediaSource_AddStatusCallback(_ptr, _fnOnStatus);
                ThrowFailed(hr);

            }

        }

        protected void UnRegisterWin32Callbacks()
        {

            lock (_callbackKeepAlive)
            {

                _callbackKeepAlive.Remove(_fnOnFrame);
                _callbackKeepAlive.Remove(_fnOnStatus);

                _fnOnFrame = null;
                _fnOnStatus = null;

            }

        }

        /// <summary>
        /// Reads each event into a local, so a concurrent unsubscribe cannot null it between the
        /// check and the call. Returns 0 after all handlers run and 1 if any throws, so no
        /// exception crosses into native code. If an eOnFrame handler throws, the eOnFrameHandler
        /// subscribers are skipped for that frame.
        /// </summary>
        protected int _OnFrame(BaseInterface frame)
        {
            lock (this)
            {
                // Counts every frame, even with no subscribers; it shares lock(this) with
                // getFrameCount.
                frameCount++;
            }

            try
            {
                var handler = eOnFrameInternal;
                if (handler != null)
                {
                    handler(frame);
                }
                var frameHandler = eOnFrameHandlerInternal;
                if (frameHandler != null)
                {
                    frameHandler(new MediaFrame(frame));
                }

                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        /// <summary>
        /// cbString is a byte count of UTF-16 text that includes a 2-byte terminator. For "OK" it
        /// is 6, so -1 + 6/2 = 2 characters are read. A count of 2 or less is treated as empty, and
        /// pString is not read when there are no subscribers.
        /// </summary>
        protected unsafe int _OnStatusMessage(bool error, uint status, byte* pString, int cbString)
        {
            try
            {
                var handler = eOnStatusInternal;
                if (handler != null)
                {
                    string msg;
                    if (cbString <= 2)
                    {
                        msg = "";
                    }
                    else
                    {
                        msg = Marshal.PtrToStringUni((IntPtr)pString, -1 + cbString / 2);
                    }

                    handler(error, status, msg);
                }

                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        /// <summary>
        /// Uses a two-call pattern: the first call with a null buffer gets the size, and the second
        /// fills a buffer of that size.
        /// </summary>
        protected byte[] _GetPrivateData()
        {
            int cbPrivateData = 0;
            int hr = _dll.MediaSource_GetPrivateData(IntPtr.Zero, ref cbPrivateData);
            ThrowFailed(hr);

            IntPtr pBuffer = Marshal.AllocHGlobal(cbPrivateData);

            try
            {
                hr = _dll.MediaSource_GetPrivateData(pBuffer, ref cbPrivateData);
                ThrowFailed(hr);

                byte[] privatedata = new byte[cbPrivateData];
                Marshal.Copy(pBuffer, privatedata, 0, cbPrivateData);

                return privatedata;

            }
            finally
            {
                // Frees the buffer even when the second call or the copy throws.
                Marshal.FreeHGlobal(pBuffer);
            }

        }

        /// <summary>
        /// Each read makes a native call that fetches both types and discards one; nothing is
        /// cached.
        /// </summary>
        public Guid PrimaryType
        {
            get
            {
                Guid primaryType = Guid.Empty;
                Guid secondaryType = Guid.Empty;
                int hr = _dll.MediaSource_GetPrimaryAndSecondaryType(_ptr, ref primaryType, ref secondaryType);
                ThrowFailed(hr);
                return primaryType;
            }
        }

        public Guid SecondaryType
        {
            get
            {
                Guid primaryType = Guid.Empty;
                Guid secondaryType = Guid.Empty;
                int hr = _dll.MediaSource_GetPrimaryAndSecondaryType(_ptr, ref primaryType, ref secondaryType);
                ThrowFailed(hr);
                return secondaryType;
            }
        }

        /// <summary>
        /// Filled on first access under lock(this). If the read throws, the field stays null and
        /// the next access retries. Every caller gets the same array instance.
        /// </summary>
        private byte[] _privateData;
        public byte[] PrivateData
        {
            get
            {
                lock (this)
                {
                    if (_privateData == null) {
                        _privateData = _GetPrivateData();
                    }
                    return _privateData;
                }
            }
        }

        /// <summary>
        /// Counts only eOnFrame subscriptions, not eOnFrameHandler. A handler added twice counts as
        /// two.
        /// </summary>
        public int getOnFrameSubscriberCount()
        {


            tFnOnFrame handler = null;
            lock (this)
            {
                handler = eOnFrameInternal;
            }

            if(handler == null ) {
                return 0;
            }

            return handler.GetInvocationList().Length;
        }

        private int frameCount;
        public int getFrameCount()
        {
            lock (this)
            {
                return frameCount;
            }
        }

        /// <summary>
        /// Only a native flag of exactly 1 counts as success; any other value returns false.
        /// </summary>
        public bool GetInitializeResult(Core.Base result)
        {
            int pInitSucceeded = 0;
            int hr = _dll.MediaSource_EndGetInitializeResult(_ptr, ref pInitSucceeded, result);
            ThrowFailed(hr);
            return (1 == pInitSucceeded);
        }

        public unsafe bool StartRecordingBegin(string filename, Core.FnOnResult fnResult, Core.FnOnCompleteCallback fnOnCompleteCallback ) {
            // Builds a null-terminated UTF-16 buffer. For "a.wav" (5 chars), cbFilename is 10, the
            // array is 12 bytes with two trailing zeros, and 12 is the length passed.
            int cbFilename = filename.Length * 2;
            byte[] filenameAsCString = new byte[cbFilename + 2];
            System.Buffer.BlockCopy(filename.ToCharArray(), 0, filenameAsCString, 0, cbFilename);
            System.Buffer.BlockCopy("\0".ToCharArray(), 0, filenameAsCString, cbFilename, 2);
            // The array is pinned only for the duration of the native call.
            fixed (byte* pFilenameBuffer = filenameAsCString)
            {
                // Pairs this source with the caller's result delegate for the native call; _ptr
                // itself is not passed.
                var resultCallback = new Core.ResultCallback(this, fnResult);

                var hr = _dll.MediaSource_StartRecordingBegin(resultCallback, fnOnCompleteCallback, pFilenameBuffer, cbFilename + 2);
                ThrowFailed(hr);
                // True only when the native call returns exactly S_OK.
                return (S_OK == hr);
            }
        }

        /// <summary>
        /// Finishes a recording start, using _ptr and the caller's result object.
        /// </summary>
        public bool StartRecordingEnd(Core.Base pResult) {
            int hr = _dll.MediaSource_StartRecordingEnd(_ptr, pResult);
            ThrowFailed(hr);
            return (S_OK == hr);
        }

        public bool StopRecordingBegin(Core.FnOnResult fnResult, Core.FnOnCompleteCallback fnOnCompleteCallback) {
            // Stop mirrors StartRecordingBegin but takes no filename.
            var resultCallback = new Core.ResultCallback(this, fnResult);

            var hr = _dll.MediaSource_StopRecordingBegin(resultCallback, fnOnCompleteCallback);
            ThrowFailed(hr);
            return (S_OK == hr);
        }        
        
        /// <summary>
        /// Takes only the completion callback; neither _ptr nor a result object is passed.
        /// </summary>
        public bool StopRecordingEnd(Core.FnOnCompleteCallback fnOnCompleteCallback) {
            var hr = _dll.MediaSource_StopRecordingEnd(fnOnCompleteCallback);
            ThrowFailed(hr);
            return (S_OK == hr);
        }




    }
}
