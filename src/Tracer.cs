using System;

namespace Zalbevan {
    /// <summary>
    /// Writes the connection's trace lines through System.Diagnostics.Trace, so that any
    /// TraceListener a program or test adds sees them
    /// </summary>
    public static class Tracer {
        /// <summary>
        /// Writes an information line
        /// </summary>
        public static void Trace(String message) {
            System.Diagnostics.Trace.TraceInformation(message);
        }

        /// <summary>
        /// Writes a warning line
        /// </summary>
        public static void Warning(String message) {
            System.Diagnostics.Trace.TraceWarning(message);
        }

        /// <summary>
        /// Writes a warning line with the exception's type and message
        /// </summary>
        public static void Warning(String message, Exception e) {
            System.Diagnostics.Trace.TraceWarning(WithException(message, e));
        }

        /// <summary>
        /// Writes an error line with the exception's type and message
        /// </summary>
        public static void Error(String message, Exception e) {
            System.Diagnostics.Trace.TraceError(WithException(message, e));
        }

        /// <summary>
        /// Writes an error line with the exception's type and message
        /// </summary>
        public static void Error(Exception e, String message) {
            System.Diagnostics.Trace.TraceError(WithException(message, e));
        }

        private static String WithException(String message, Exception e) {
            return $"{message}: {e.GetType().FullName}: {e.Message}";
        }
    }
}
