/*
 * Sends the library's log messages to System.Diagnostics.Trace at information, warning or error
 * level, so they appear only through the listeners and filters that the host attaches.
 */
using System;
using System.Diagnostics;

namespace Sage.STO.WebServices.Framework
{
    /// <summary>
    /// Writes the library's log through System.Diagnostics.Trace; the caller attaches the listeners.
    /// </summary>
    public static class Logger
    {
        public static void Debug(string message)
        {
            Trace.TraceInformation(message);
        }

        public static void Warn(string message)
        {
            Trace.TraceWarning(message);
        }

        public static void Error(string message)
        {
            Trace.TraceError(message);
        }

        public static void Error(string message, Exception ex)
        {
            // The exception's ToString text, with its type, message and stack trace, goes on the
            // line after the message.
            Trace.TraceError(message + Environment.NewLine + ex);
        }
    }
}
