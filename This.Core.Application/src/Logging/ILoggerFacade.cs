/*
 * Logging contract with five severity levels, each offering the same five overloads: plain
 * message, format with arguments, exception with format and arguments, exception alone, and
 * exception with message. The Is...Enabled flags let callers skip building messages for disabled
 * levels.
 */
using System;

namespace This.Logging
{
    public interface ILoggerFacade
    {
        /// <summary>
        /// Marked obsolete with no message or error flag, so callers still compile and get only a
        /// warning.
        /// </summary>
        [Obsolete]
        void Log(string message, LoggingCategory category, LoggingPriority priority);

        bool IsDebugEnabled { get; }
        bool IsInfoEnabled { get; }
        bool IsWarningEnabled { get; }
        bool IsErrorEnabled { get; }
        bool IsFatalEnabled { get; }

        void Info(string message);
        /// <summary>
        /// The params overload loses to Info(string) when a single string is passed, so such a call
        /// is never treated as a format.
        /// </summary>
        void Info(string format, params object[] args);
        void Info(Exception exception, string format, params object[] args);
        void Info(Exception exception);
        void Info(Exception exception, string message);

        void Warning(string message);
        void Warning(string format, params object[] args);
        void Warning(Exception exception, string format, params object[] args);
        void Warning(Exception exception);
        void Warning(Exception exception, string message);

        void Error(string message);
        void Error(string format, params object[] args);
        void Error(Exception exception, string format, params object[] args);
        void Error(Exception exception);
        void Error(Exception exception, string message);

        void Fatal(string message);
        void Fatal(string format, params object[] args);
        void Fatal(Exception exception, string format, params object[] args);
        void Fatal(Exception exception);
        void Fatal(Exception exception, string message);

        void Debug(string message);
        void Debug(string format, params object[] args);
        void Debug(Exception exception, string format, params object[] args);
        void Debug(Exception exception);
        void Debug(Exception exception, string message);
    }
}
