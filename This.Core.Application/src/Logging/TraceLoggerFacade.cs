/*
 * ILoggerFacade implementation that writes to System.Diagnostics.Trace, so output goes to whatever
 * trace listeners are configured. Every level reports enabled. Debug and Info write trace
 * information, Warning writes trace warnings, and Error and Fatal both write trace errors, so
 * Fatal cannot be told apart from Error in the output. Overloads that take an exception reject a
 * null one through Guard before formatting.
 */
using System;
using System.Diagnostics;
using This.Internal;

namespace This.Logging
{
  /// <summary>
  /// Standard implementation of <see cref="ILoggerFacade"/> using Trace class.
  /// </summary>
  internal class TraceLoggerFacade : ILoggerFacade
  {
    /// <summary>
    /// These are constant true, so callers that check them never suppress messages for this logger.
    /// </summary>
    public bool IsDebugEnabled => true;
    public bool IsErrorEnabled => true;
    public bool IsFatalEnabled => true;
    public bool IsInfoEnabled => true;
    public bool IsWarningEnabled => true;

    public void Debug(Exception exception)
    {
      // The one-argument guard call resolves to the extension overload, whose
      // ArgumentNullException text names the method found one stack frame above the guard rather
      // than a parameter.
      Guard.ThrowArgumentNullException(exception);
      Trace.TraceInformation(exception.ToString());
    }

    public void Debug(string message)
    {
      Trace.TraceInformation(message);
    }

    public void Debug(Exception exception, string message)
    {
      Guard.ThrowArgumentNullException(exception);
      // The combined form is message, colon, space, then exception.ToString(); for example "Save
      // failed" with an IOException gives "Save failed: System.IO.IOException: ..." including the
      // stack trace.
      Trace.TraceInformation(string.Format("{0}: {1}", message, exception.ToString()));
    }

    public void Debug(string format, params object[] args)
    {
      // Trace itself applies args to format, so the format must follow composite formatting rules.
      Trace.TraceInformation(format, args);
    }

    public void Debug(Exception exception, string format, params object[] args)
    {
      Guard.ThrowArgumentNullException(exception);
      // The caller's format is expanded first, then wrapped as in the message overload; format
      // "Item {0}" with args 7 gives "Item 7: " followed by the exception text. A format item
      // beyond args throws FormatException before anything is traced.
      Trace.TraceInformation(string.Format("{0}: {1}", string.Format(format, args), exception.ToString()));
    }

    public void Error(Exception exception)
    {
      Guard.ThrowArgumentNullException(exception);
      Trace.TraceError(exception.ToString());
    }

    public void Error(string message)
    {
      Trace.TraceError(message);
    }

    public void Error(Exception exception, string message)
    {
      Guard.ThrowArgumentNullException(exception);
      Trace.TraceError(string.Format("{0}: {1}", message, exception.ToString()));
    }

    public void Error(string format, params object[] args)
    {
      Trace.TraceError(format, args);
    }

    public void Error(Exception exception, string format, params object[] args)
    {
      Guard.ThrowArgumentNullException(exception);
      Trace.TraceError(string.Format("{0}: {1}", string.Format(format, args), exception.ToString()));
    }

    public void Fatal(Exception exception)
    {
      // Same output path as Error(Exception); Trace offers no separate fatal level.
      Guard.ThrowArgumentNullException(exception);
      Trace.TraceError(exception.ToString());
    }

    public void Fatal(string message)
    {
      Trace.TraceError(message);
    }

    public void Fatal(Exception exception, string message)
    {
      Guard.ThrowArgumentNullException(exception);
      Trace.TraceError(string.Format("{0}: {1}", message, exception.ToString()));
    }

    public void Fatal(string format, params object[] args)
    {
      Trace.TraceError(format, args);
    }

    public void Fatal(Exception exception, string format, params object[] args)
    {
      Guard.ThrowArgumentNullException(exception);
      Trace.TraceError(string.Format("{0}: {1}", string.Format(format, args), exception.ToString()));
    }

    public void Info(Exception exception)
    {
      Guard.ThrowArgumentNullException(exception);
      Trace.TraceInformation(exception.ToString());
    }

    public void Info(string message)
    {
      Trace.TraceInformation(message);
    }

    public void Info(Exception exception, string message)
    {
      Guard.ThrowArgumentNullException(exception);
      Trace.TraceInformation(string.Format("{0}: {1}", message, exception.ToString()));
    }

    public void Info(string format, params object[] args)
    {
      Trace.TraceInformation(format, args);
    }

    public void Info(Exception exception, string format, params object[] args)
    {
      Guard.ThrowArgumentNullException(exception);
      Trace.TraceInformation(string.Format("{0}: {1}", string.Format(format, args), exception.ToString()));
    }

    public void Warning(Exception exception)
    {
      Guard.ThrowArgumentNullException(exception);
      Trace.TraceWarning(exception.ToString());
    }

    public void Warning(string message)
    {
      Trace.TraceWarning(message);
    }

    public void Warning(Exception exception, string message)
    {
      Guard.ThrowArgumentNullException(exception);
      Trace.TraceWarning(string.Format("{0}: {1}", message, exception.ToString()));
    }

    public void Warning(string format, params object[] args)
    {
      Trace.TraceWarning(format, args);
    }

    public void Warning(Exception exception, string format, params object[] args)
    {
      Guard.ThrowArgumentNullException(exception);
      Trace.TraceWarning(string.Format("{0}: {1}", string.Format(format, args), exception.ToString()));
    }

    /// <summary>
    /// Entry point used by the static Logger: only the Exception category becomes a trace error;
    /// every other category, warnings included, becomes trace information, and priority is ignored.
    /// </summary>
    [Obsolete]
    public void Log(string message, LoggingCategory category, LoggingPriority priority)
    {
      if (category == LoggingCategory.Exception)
      {
        Trace.TraceError(message);
      }
      else
      {
        Trace.TraceInformation(message);
      }
    }
  }
}
