/*
 * Logger that does nothing: every Is*Enabled flag reports false and every Debug, Error, Fatal,
 * Info, Warning and Log overload ignores its arguments. LoggerManagerFacade falls back to it
 * through EmptyLoggerFacadeFactory when no factory is registered, so callers can log
 * unconditionally without null checks.
 */
using System;

namespace This.Logging
{
  internal class EmptyLoggerFacade : ILoggerFacade
  {
    /// <summary>
    /// Callers that test these flags before building a message skip the formatting work entirely.
    /// </summary>
    public bool IsDebugEnabled => false;
    public bool IsErrorEnabled => false;
    public bool IsFatalEnabled => false;
    public bool IsInfoEnabled => false;
    public bool IsWarningEnabled => false;

    /// <summary>
    /// Null exceptions, null formats and mismatched args are all accepted here, unlike in
    /// TraceLoggerFacade, which throws on a null exception.
    /// </summary>
    public void Debug(Exception exception)
    {
    }

    public void Debug(string message)
    {
    }

    public void Debug(Exception exception, string message)
    {
    }

    public void Debug(string format, params object[] args)
    {
    }

    public void Debug(Exception exception, string format, params object[] args)
    {
    }

    public void Error(Exception exception)
    {
    }

    public void Error(string message)
    {
    }

    public void Error(Exception exception, string message)
    {
    }

    public void Error(string format, params object[] args)
    {
    }

    public void Error(Exception exception, string format, params object[] args)
    {
    }

    public void Fatal(Exception exception)
    {
    }

    public void Fatal(string message)
    {
    }

    public void Fatal(Exception exception, string message)
    {
    }

    public void Fatal(string format, params object[] args)
    {
    }

    public void Fatal(Exception exception, string format, params object[] args)
    {
    }

    public void Info(Exception exception)
    {
    }

    public void Info(string message)
    {
    }

    public void Info(Exception exception, string message)
    {
    }

    public void Info(string format, params object[] args)
    {
    }

    public void Info(Exception exception, string format, params object[] args)
    {
    }

    public void Warning(Exception exception)
    {
    }

    public void Warning(string message)
    {
    }

    public void Warning(Exception exception, string message)
    {
    }

    public void Warning(string format, params object[] args)
    {
    }

    public void Warning(Exception exception, string format, params object[] args)
    {
    }

    /// <summary>
    /// Category and priority are discarded as well; nothing reaches Trace.
    /// </summary>
    public void Log(string message, LoggingCategory category, LoggingPriority priority)
    {
    }
  }
}
