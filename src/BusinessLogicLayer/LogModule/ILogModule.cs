/*
 * Log modules check whether a level is enabled, then log a timestamped message with a payload of
 * type P; ILogModule fixes P to object[].
 */
using Microsoft.Extensions.Logging;

namespace BusinessLogicLayer.LogModule
{
    public interface ILogModule<P> : IModule
    {
        bool IsEnable(LogLevel logLevel);
        void Log(LogLevel level, string functionName, string message, DateTime dateTime, P objects);
    }

    public interface ILogModule : ILogModule<object[]>
    {
    }
}
