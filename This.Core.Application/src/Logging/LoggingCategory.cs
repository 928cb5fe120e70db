/*
 * Obsolete log categories, paired with LoggingPriority by the obsolete Log method.
 */
using System;

namespace This.Logging
{
    [Obsolete]
    public enum LoggingCategory
    {
        Debug,
        Exception,
        Info,
        Warn
    }
}
