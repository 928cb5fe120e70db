/*
 * Process-wide logger source: a registered factory creates the loggers, and when none is
 * registered, or null is registered, a do-nothing factory is put in place before first use.
 */
using System;

namespace This.Logging
{
  public static class LoggerManagerFacade
  {
    private static ILoggerFacadeFactory factory;

    public static ILoggerFacade CreateLogger(string name)
    {
      ForceFactory();
      return factory.CreateLogger(name);
    }

    public static ILoggerFacade CreateLogger(Type type)
    {
      ForceFactory();
      return factory.CreateLogger(type);
    }

    public static void RegisterFactory(ILoggerFacadeFactory factory)
    {
      LoggerManagerFacade.factory = factory;

      ForceFactory();
    }

    private static void ForceFactory()
    {
      if (factory == null)
        factory = new EmptyLoggerFacadeFactory();
    }
  }
}
