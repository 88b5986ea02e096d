using NLog;
using System;

namespace Cyvovel.Infra.Log
{
    /// <summary>
    /// Logger calls that carry a LogCyvovelContext. The context goes to the event property
    /// "CyvovelContext"; format arguments are applied the NLog way (positional "{0}" or named
    /// holes), and a message without arguments is written as it is.
    /// </summary>
    public static class LoggerExtensions
    {
        public const string ContextPropertyName = "CyvovelContext";

        public static void Debug(this Logger logger, LogCyvovelContext context, string message, params object[] args)
        {
            Write(logger, LogLevel.Debug, null, context, message, args);
        }

        public static void Info(this Logger logger, LogCyvovelContext context, string message, params object[] args)
        {
            Write(logger, LogLevel.Info, null, context, message, args);
        }

        public static void Warn(this Logger logger, LogCyvovelContext context, string message, params object[] args)
        {
            Write(logger, LogLevel.Warn, null, context, message, args);
        }

        public static void Error(this Logger logger, LogCyvovelContext context, string message, params object[] args)
        {
            Write(logger, LogLevel.Error, null, context, message, args);
        }

        public static void Warn(this Logger logger, Exception exception, LogCyvovelContext context, string message = null, params object[] args)
        {
            Write(logger, LogLevel.Warn, exception, context, message, args);
        }

        public static void Error(this Logger logger, Exception exception, LogCyvovelContext context, string message = null, params object[] args)
        {
            Write(logger, LogLevel.Error, exception, context, message, args);
        }

        private static void Write(Logger logger, LogLevel level, Exception exception, LogCyvovelContext context, string message, object[] args)
        {
            if (logger == null || !logger.IsEnabled(level))
            {
                return;
            }

            // An exception passed as the last format argument (logger.Info(ctx, "text", ex)) is
            // logged as the event's exception.
            if (exception == null && args != null && args.Length > 0 && args[args.Length - 1] is Exception trailing)
            {
                exception = trailing;
            }

            // A call with only an exception logs the exception message.
            var text = message ?? exception?.Message ?? string.Empty;
            var logEvent = args != null && args.Length > 0
                ? LogEventInfo.Create(level, logger.Name, exception, null, text, args)
                : LogEventInfo.Create(level, logger.Name, exception, null, text);
            logEvent.Properties[ContextPropertyName] = context;
            logger.Log(typeof(LoggerExtensions), logEvent);
        }
    }
}
