namespace ImpedRender.Library
{
    using System;
    using System.Runtime.CompilerServices;
    /// <summary>
    /// This class creates the error report from an unhandled exception.
    /// It is designed to hook into an unhandled exception handling mechanism.
    /// </summary>
    public static class ErrorReportSource
    {
        /// <summary>
        /// Occurs when an exception is unhandled.
        /// </summary>
        public static event Action<Exception, bool, string, string, string, int> UnhandledException;
        /// <summary>
        /// Creates an error report from a given exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="showGui">if set to <c>true</c> the error gui is shown also.</param>
        /// <param name="guiState">State of the application ui.</param>
        /// <param name="file">The file.</param>
        /// <param name="member">The member.</param>
        /// <param name="line">The line.</param>
        internal static void CreateFrom(
                Exception exception,
                bool showGui = true,
                string guiState = null,
                [CallerFilePath] string file = "",
                [CallerMemberName]  string member = "",
                [CallerLineNumber] int line = 0)
        {
            // Any failure inside a subscriber is swallowed here. A throwing handler would
            // otherwise raise a new unhandled exception and feed back into this same path.
            try
            {
                // The event is read once by the null-conditional call, so a handler removed at the
                // same moment cannot cause a null reference. With no subscribers the exception is
                // dropped without a trace.
                UnhandledException?.Invoke(exception, showGui, guiState, file, member, line);
            }
            catch
            {
                // Suppress errors that occur while reporting,
                // so that the error does not report itself.
            }
        }
    }
}
