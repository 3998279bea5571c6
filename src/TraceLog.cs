/*
 * Sends app log messages to Android's log at five levels, each building its text once through the
 * shared Format helper before passing it on with the tag. Unexpected logs an exception at error
 * level after the given message, or after a default prefix when none is given.
 */
using System;
using Android.Util;

namespace AppCore.Diagnostics
{
    /// <summary>
    /// App logging through Android's log; format and args as string.Format.
    /// </summary>
    public static class TraceLog
    {
        public static void Error(string tag, string format, params object[] args)
        {
            Log.Error(tag, Format(format, args));
        }

        public static void Warn(string tag, string format, params object[] args)
        {
            Log.Warn(tag, Format(format, args));
        }

        public static void Info(string tag, string format, params object[] args)
        {
            Log.Info(tag, Format(format, args));
        }

        public static void Debug(string tag, string format, params object[] args)
        {
            Log.Debug(tag, Format(format, args));
        }

        public static void Verbose(string tag, string format, params object[] args)
        {
            Log.Verbose(tag, Format(format, args));
        }

        public static void Unexpected(string tag, Exception ex, string message = null)
        {
            // Concatenating ex uses its ToString, so the type, message and stack trace all reach
            // the log.
            Log.Error(tag, (message == null ? "Unexpected exception" : message) + ": " + ex);
        }

        static string Format(string format, object[] args)
        {
            // With no args the format is logged as is, so braces in it need no escaping. With any
            // args string.Format applies and throws FormatException on a malformed placeholder.
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }
    }
}
