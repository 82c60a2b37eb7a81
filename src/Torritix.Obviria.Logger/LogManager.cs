/*
 * Hands out loggers that write each message as one line to standard error.
 */
namespace Torritix.Obviria.Logger
{
    using System;

    public static class LogManager
    {
        public static ILog GetLogger(Type type)
        {
            // Each call returns a new logger named by the type's full name.
            return new StandardErrorLog(type.FullName);
        }

        /// <summary>
        /// Writes one plain line per message to standard error: time, level, logger, message and
        /// exception.
        /// </summary>
        private class StandardErrorLog : ILog
        {
            private readonly string _name;

            public StandardErrorLog(string name)
            {
                _name = name;
            }

            public void Debug(string message, Exception exception = null)
            {
                Write("DEBUG", message, exception);
            }

            public void Info(string message)
            {
                Write("INFO", message, null);
            }

            public void Warn(string message)
            {
                Write("WARN", message, null);
            }

            public void Error(string message, Exception exception = null)
            {
                Write("ERROR", message, exception);
            }

            private void Write(string level, string message, Exception exception)
            {
                // The exception, when given, is appended after a space in its ToString form;
                // otherwise nothing follows the message.
                Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} {3}{4}", DateTime.Now, level, _name, message,
                    exception == null ? string.Empty : " " + exception);
            }
        }
    }
}
