/*
 * Single shared logger, created eagerly in a static field, whose LogException writes the message,
 * the exception's message and its stack trace as three Trace lines.
 */
using System;
using System.Diagnostics;

namespace CSharp.Library.Log
{
    /// <summary>
    /// Process-wide logger; writes through System.Diagnostics.Trace.
    /// </summary>
    public class Logger
    {
        private static readonly Logger _instance = new Logger();

        public static Logger Instance
        {
            get { return _instance; }
        }

        public void LogException(Exception ex, string message)
        {
            Trace.WriteLine(message);
            Trace.WriteLine("Exception: " + ex.Message);
            Trace.WriteLine(ex.StackTrace);
        }
    }
}
