/*
 * Logging contract that takes a severity level and either a message or an exception.
 */
using System;

namespace CommonUtils.OsDebugLog
{
    public enum LogLevel
    {
        ERROR = 0,
        INFORMATION = 1,
        VERBOSE = 2
    }

    public interface ILogger
    {
        void Log(LogLevel level, string message);

        void Log(LogLevel level, Exception exception);
    }
}
