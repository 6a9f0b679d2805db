/*
 * Binds the exports of the native capture library to delegate fields at load time. Each field
 * marked with a LibraryImport name is filled by reflection in Create. The matching internal
 * property hands that delegate to the wrappers in AudioCapture.Core and AudioCapture.Media, which
 * call native code through it. The delegate types describe the native signatures, including the
 * callbacks the library calls back into. Several MediaSource operations come as Begin and End
 * pairs that take those callbacks.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

using Interop.Core;
using jalderia.utilities.process;

namespace AudioCapture.Core
{
    public class Library : LibraryImport
    {
        /// <summary>
        /// Process-wide lock shared by MediaModule and MediaManager, so that loading the library,
        /// creating native objects and clearing the media manager run one at a time.
        /// </summary>
        private static object _libraryLock = new object();

        internal static object Lock { get { return _libraryLock; } }

        /// <summary>
        /// Status messages arrive as an error flag, a status code, and a byte pointer with its byte
        /// count rather than as a managed string.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal unsafe delegate int tFnOnStatusMessage(bool error, uint status, byte* pString, int cbString);

        /// <summary>
        /// The frame is marshalled as a COM interface rather than as a raw IntPtr.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate int tFnOnFrame(
            [MarshalAs(UnmanagedType.Interface)]BaseInterface pFrame);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate int tFnOnResult(IntPtr pResult);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate int tFnOnCompleteCallback(string text);

        /// <summary>
        /// Takes the serialized property block as a pointer and byte length, plus the result,
        /// source-ready and completion callbacks. MediaManager passes the first two as
        /// ResultCallback wrappers, which its static tables keep reachable.
        /// </summary>
        internal unsafe delegate int tFn_MediaSource_CoCreateBegin(
            byte* buffer, uint size,
            tFnOnResult fnOnResult, tFnOnResult fnOnSourceReady, FnOnCompleteCallback fnOnCompleteCallback);

        internal delegate int tFn_MediaSource_CoCreateEnd(
                IntPtr pMediaManager,
                IntPtr pMediaSource,
                IntPtr pResult);
        /// <summary>
        /// The initialization result is written back through the ref int.
        /// </summary>
        internal delegate int tFn_MediaSource_EndGetInitializeResult(
            IntPtr pMediaSource,
            ref int pInitResult,
            IntPtr pResult);

        internal unsafe delegate int tFn_MediaSource_SetProperties(
            IntPtr pMediaSource,
            byte* buffer, uint size);
        /// <summary>
        /// The filename is passed as a byte pointer and byte count, not as a managed string.
        /// </summary>
        internal unsafe delegate int tFn_MediaSource_StartRecordingBegin(
            tFnOnResult fnOnResult, FnOnCompleteCallback fnOnCompleteCallback,
            byte* pFilename, int cbFilename);
        internal delegate int tFn_MediaSource_StartRecordingEnd(
            IntPtr pMediaSource, IntPtr pResult);
        internal delegate int tFn_MediaSource_StopRecordingBegin(
            tFnOnResult fnOnResult, FnOnCompleteCallback fnOnCompleteCallback);
        internal delegate int tFn_MediaSource_StopRecordingEnd(
            FnOnCompleteCallback fnOnCompleteCallback);

        internal delegate int tFn_MediaSource_Close(
            FnOnCompleteCallback fnOnCompleteCallback);
        internal delegate int tFn_MediaSource_AddCallback(tFnOnFrame fnOnframe);

        internal delegate int tFn_MediaSource_AddStatusCallback(
            IntPtr pMediaSource,
            tFnOnStatusMessage fnOnStatusMessage);

        /// <summary>
        /// nSize goes in and out by reference alongside the raw buffer pointer.
        /// </summary>
        internal delegate int tFn_MediaSource_GetPrivateData(
            IntPtr pBuffer, ref int nSize);
        internal delegate int tFn_MediaSource_GetPrimaryAndSecondaryType(
            IntPtr pMediaSource,
            ref Guid Primary, ref Guid Secondary);

        /// <summary>
        /// Base_Addref and Base_Release back the reference counting in Base; the field stays
        /// private, and the read-only property is the only way other code reaches it.
        /// </summary>
        [LibraryImport("Base_Addref")]
        private tFn_Base_Addref _fnBase_Addref;
        internal delegate int tFn_Base_Addref(IntPtr p);
        internal tFn_Base_Addref Addref { get { return _fnBase_Addref; } }

        [LibraryImport("Base_Release")]
        private tFn_Base_Release _fnBase_Release;
        internal delegate int tFn_Base_Release(IntPtr p);
        internal tFn_Base_Release Release { get { return _fnBase_Release; } }

        /// <summary>
        /// MediaModule.LoadLibrary calls ModuleInitialize right after loading, and
        /// MediaModule.Shutdown calls ModuleShutdown; a negative result from either throws there.
        /// </summary>
        [LibraryImport("ModuleInitialize")]
        private tFn_ModuleInitialize _fnModuleInitialize;
        internal delegate int tFn_ModuleInitialize();
        internal tFn_ModuleInitialize ModuleInitialize { get { return _fnModuleInitialize; } }

        [LibraryImport("ModuleShutdown")]
        private tFn_ModuleShutdown _fnModuleShutdown;
        internal delegate int tFn_ModuleShutdown();
        internal tFn_ModuleShutdown ModuleShutdown { get { return _fnModuleShutdown; } }

        [LibraryImport("MediaManager_CoCreate")]
        private tFn_MediaManager_CoCreate _fnMediaManager_CoCreate;
        internal delegate int tFn_MediaManager_CoCreate(ref IntPtr pMediaManager);
        internal tFn_MediaManager_CoCreate MediaManager_CoCreate { get { return _fnMediaManager_CoCreate; } }

        /// <summary>
        /// Unlike the others this field is internal, because MediaManager calls it directly.
        /// Reflection still finds it, since internal members count as NonPublic.
        /// </summary>
        [LibraryImport("MediaSource_CoCreateBegin")]
        internal tFn_MediaSource_CoCreateBegin _fnMediaSource_CoCreateBegin;

        internal tFn_MediaSource_CoCreateBegin MediaSource_CoCreateBegin { get { return _fnMediaSource_CoCreateBegin; } }

        [LibraryImport("MediaSource_CoCreateEnd")]
        private tFn_MediaSource_CoCreateEnd _fnMediaSource_CoCreateEnd;

        internal tFn_MediaSource_CoCreateEnd MediaSource_CoCreateEnd { get { return _fnMediaSource_CoCreateEnd; } }

        [LibraryImport("MediaSource_EndGetInitializeResult")]
        private tFn_MediaSource_EndGetInitializeResult _fnMediaSource_EndGetInitializeResult;

        internal tFn_MediaSource_EndGetInitializeResult MediaSource_EndGetInitializeResult { get { return _fnMediaSource_EndGetInitializeResult; } }


        [LibraryImport("MediaSource_Close")]
        private tFn_MediaSource_Close _fnMediaSource_Close;

        internal tFn_MediaSource_Close MediaSource_Close { get { return _fnMediaSource_Close; } }

        [LibraryImport("MediaSource_AddCallback")]
        private tFn_MediaSource_AddCallback _fnMediaSource_AddCallback;

        internal tFn_MediaSource_AddCallback MediaSource_AddCallback { get { return _fnMediaSource_AddCallback; } }

        [LibraryImport("MediaSource_AddStatusCallback")]
        private tFn_MediaSource_AddStatusCallback _fnMediaSource_AddStatusCallback;

        internal tFn_MediaSource_AddStatusCallback MediaSource_AddStatusCallback
        {
            get { return _fnMediaSource_AddStatusCallback; }
        }

        [LibraryImport("MediaSource_SetProperties")]
        private tFn_MediaSource_SetProperties _fnMediaSource_SetProperties;

        internal tFn_MediaSource_SetProperties MediaSource_SetProperties { get { return _fnMediaSource_SetProperties; } }

        [LibraryImport("MediaSource_GetPrivateData")]
        private tFn_MediaSource_GetPrivateData _fnMediaSource_GetPrivateData;

        internal tFn_MediaSource_GetPrivateData MediaSource_GetPrivateData { get { return _fnMediaSource_GetPrivateData; } }

        [LibraryImport("MediaSource_GetPrimaryAndSecondaryType")]
        private tFn_MediaSource_GetPrimaryAndSecondaryType _fnMediaSource_GetPrimaryAndSecondaryType;

        /// <summary>
        /// Both GUIDs are written back through the ref parameters.
        /// </summary>
        internal tFn_MediaSource_GetPrimaryAndSecondaryType MediaSource_GetPrimaryAndSecondaryType
        {
            get { return _fnMediaSource_GetPrimaryAndSecondaryType; }
        }

        [LibraryImport("MediaSource_StartRecordingBegin")]
        private tFn_MediaSource_StartRecordingBegin _fnMediaSource_StartRecordingBegin;

        internal tFn_MediaSource_StartRecordingBegin MediaSource_StartRecordingBegin { get { return _fnMediaSource_StartRecordingBegin; } }

        [LibraryImport("MediaSource_StartRecordingEnd")]
        private tFn_MediaSource_StartRecordingEnd _fnMediaSource_StartRecordingEnd;

        internal tFn_MediaSource_StartRecordingEnd MediaSource_StartRecordingEnd { get { return _fnMediaSource_StartRecordingEnd; } }

        [LibraryImport("MediaSource_StopRecordingBegin")]
        private tFn_MediaSource_StopRecordingBegin _fnMediaSource_StopRecordingBegin;

        internal tFn_MediaSource_StopRecordingBegin MediaSource_StopRecordingBegin { get { return _fnMediaSource_StopRecordingBegin; } }

        [LibraryImport("MediaSource_StopRecordingEnd")]
        private tFn_MediaSource_StopRecordingEnd _fnMediaSource_StopRecordingEnd;

        internal tFn_MediaSource_StopRecordingEnd MediaSource_StopRecordingEnd { get { return _fnMediaSource_StopRecordingEnd; } }

        /// <summary>
        /// Loading and binding happen together. Initialize loads the DLL from the given path, then
        /// resolves every non-public instance field carrying LibraryImport. A missing file or any
        /// missing export throws, and no Library is returned.
        /// </summary>
        internal static Library Create(string library)
        {
            Library l = new Library();
            l.Initialize(
                l,
                library,
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy
                );
            return l;
        }
    }
}
