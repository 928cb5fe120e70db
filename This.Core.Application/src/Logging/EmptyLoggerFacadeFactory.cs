/*
 * Hands out a fresh do-nothing logger per call; the name or type given is ignored.
 */
using System;

namespace This.Logging
{
  internal class EmptyLoggerFacadeFactory : ILoggerFacadeFactory
    {
        public ILoggerFacade CreateLogger(string name)
        {
            return new EmptyLoggerFacade();
        }

        public ILoggerFacade CreateLogger(Type type)
        {
            return new EmptyLoggerFacade();
        }
    }
}
