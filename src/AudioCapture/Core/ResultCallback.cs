/*
 * Adapts managed result and completion handlers to the delegate types the native library calls
 * back. Each wrapper creates its native-facing delegate at construction and registers it in a
 * static table keyed by that delegate, so the wrapper stays reachable after the caller drops it. A
 * finally block removes the entry the first time the callback runs, which makes each wrapper
 * single-use.
 */
using System;
using System.Collections.Generic;

using CSharp.Library.Log;

namespace AudioCapture.Core
{
    internal class ResultCallback
    {
        /// <summary>
        /// Both tables are shared across threads, so every access locks the table itself.
        /// </summary>
        static Dictionary<Library.tFnOnResult, ResultCallback> _pending = new Dictionary<Library.tFnOnResult, ResultCallback>();
        static Dictionary<Library.tFnOnCompleteCallback, ResultCallback> _pendingComplete = new Dictionary<Library.tFnOnCompleteCallback, ResultCallback>();


        Base _owner;
        FnOnResult _fnDelegate;
        Library.tFnOnResult _fnResultCallback;
        FnOnCompleteCallback _fnDelegateComplete;
        Library.tFnOnCompleteCallback _fnResultCompleteCallback;

        internal ResultCallback(Base owner, FnOnResult fnDelegate)
        {
            _owner = owner;
            _fnDelegate = fnDelegate;
            _fnResultCallback = new Library.tFnOnResult(OnResult);

            lock (_pending)
            {
                _pending.Add(_fnResultCallback, this);
            }
        }

        internal ResultCallback(Base owner, FnOnCompleteCallback fnDelegate)
        {
            _owner = owner;
            _fnDelegateComplete = fnDelegate;
            _fnResultCompleteCallback = new Library.tFnOnCompleteCallback(OnResultComplete);

            lock (_pendingComplete)
            {
                _pendingComplete.Add(_fnResultCompleteCallback, this);
            }
        }

        /// <summary>
        /// Returns 1 when no handler was given, 0 after the handler runs, and -1 when it throws.
        /// The native result pointer is wrapped with attach false, so the handler's Base adds its
        /// own reference.
        /// </summary>
        int OnResult(IntPtr pResult)
        {
            try
            {
                if (null == _fnDelegate)
                    return 1;
                Base b = new Base(_owner.Library, pResult, false);
                _fnDelegate(b);
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogException(ex, "ResultCallback::OnResult()::Failed");
            }
            finally
            {
                lock (_pending)
                {
                    _pending.Remove(_fnResultCallback);
                }
            }
            return -1;
        
        }

        /// <summary>
        /// A completion handler, if set, receives the text, and its return value is passed back
        /// unchanged. Otherwise the result handler gets a Base built from the text, which holds
        /// only the library and a zero pointer.
        /// </summary>
        int OnResultComplete(string text)
        {
            try
            {
                if (null != _fnDelegateComplete)
                    return _fnDelegateComplete(text);
                if (null == _fnDelegate)
                    return 1;
                Base b = new Base(_owner.Library, text, false);
                _fnDelegate(b);
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogException(ex, "ResultCallback::OnResult()::Failed");
            }
            finally
            {
                lock (_pendingComplete)
                {
                    _pendingComplete.Remove(_fnResultCompleteCallback);
                }
            }
            return -1;

        }
        
        /// <summary>
        /// Passing a wrapper where a tFnOnResult is expected hands over the delegate already
        /// registered in the result table.
        /// </summary>
        public static implicit operator Library.tFnOnResult(ResultCallback t)
        {
            return t._fnResultCallback;
        }

        /// <summary>
        /// Lets a ResultCallback stand where the engine expects a completion callback: the text
        /// reaches the FnOnResult handler through OnResultComplete, and the wrapper is rooted in
        /// the completion table instead of the result table.
        /// </summary>
        public static implicit operator FnOnCompleteCallback(ResultCallback t)
        {
            // The result-table entry is dropped and a new completion delegate over
            // OnResultComplete is registered instead, so the wrapper stays reachable under one
            // key.
            FnOnCompleteCallback fn = t.OnResultComplete;
            lock (_pending)
            {
                _pending.Remove(t._fnResultCallback);
            }
            lock (_pendingComplete)
            {
                t._fnResultCompleteCallback = new Library.tFnOnCompleteCallback(fn.Invoke);
                _pendingComplete.Add(t._fnResultCompleteCallback, t);
            }
            return fn;
        }
    }
}
