/*
 * Creates a new Trace-backed logger per call; the name or type is not used.
 */
using System;

namespace This.Logging
{
  internal class TraceLoggerFacadeFactory : ILoggerFacadeFactory
  {
    public ILoggerFacade CreateLogger(string name)
    {
      return new TraceLoggerFacade();
    }

    public ILoggerFacade CreateLogger(Type type)
    {
      return new TraceLoggerFacade();
    }
  }
}
