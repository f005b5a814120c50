using System;

using NLog;

namespace CTS.Framework
{
    /// <summary>
    /// Logs an exception that ends a run, with its message and stack, at Error.
    /// </summary>
    public static class ExceptionHandler
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        public static void Handle(Exception e, string message = null)
        {
            _log.Error(e, message ?? e.Message);
        }
    }
}
