/*
 * Creates loggers named either by a string or by a type.
 */
using System;

namespace This.Logging
{
    public interface ILoggerFacadeFactory
    {
        ILoggerFacade CreateLogger(string name);
        ILoggerFacade CreateLogger(Type type);
    }
}
