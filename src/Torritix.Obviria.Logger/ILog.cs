/*
 * Logging interface with four levels; only Debug and Error take an exception.
 */
namespace Torritix.Obviria.Logger
{
    using System;

    public interface ILog
    {
        void Debug(string message, Exception exception = null);

        void Info(string message);

        void Warn(string message);

        void Error(string message, Exception exception = null);
    }
}
