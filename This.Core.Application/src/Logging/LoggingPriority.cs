/*
 * Obsolete priority levels, paired with LoggingCategory in ILoggerFacade's obsolete Log.
 */
using System;

namespace This.Logging
{
    [Obsolete]
    public enum LoggingPriority
    {
        None,
        High,
        Medium,
        Low
    }
}
