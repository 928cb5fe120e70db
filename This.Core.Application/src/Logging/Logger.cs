/*
 * Static logging shortcut that sends every message through the category-based Log of a
 * TraceLoggerFacade created once in the static constructor and never replaced.
 */
using System;

namespace This.Logging
{
  internal static class Logger
  {
    static Logger()
    {
      DefaultLogger = new TraceLoggerFacade();
    }

    public static ILoggerFacade DefaultLogger { get; private set; }

    public static void Log(string message, LoggingCategory category, LoggingPriority priority)
    {
      DefaultLogger.Log(message, category, priority);
    }

    public static void Debug(string message)
    {
      DefaultLogger.Log(message, LoggingCategory.Debug, LoggingPriority.None);
    }

    public static void Warn(string message)
    {
      // TraceLoggerFacade.Log maps only the Exception category to TraceError, so warnings logged
      // here come out as trace information.
      DefaultLogger.Log(message, LoggingCategory.Warn, LoggingPriority.None);
    }

    public static void Info(string message)
    {
      DefaultLogger.Log(message, LoggingCategory.Info, LoggingPriority.None);
    }

    public static void Exception(string message, Exception e)
    {
      var m = message;
      // Example: "Load failed" with an exception yields "Load failed", a newline, then the
      // exception's ToString text.
      if (e != null) m += "\n" + e.ToString();
      DefaultLogger.Log(m, LoggingCategory.Exception, LoggingPriority.None);
    }
  }
}
