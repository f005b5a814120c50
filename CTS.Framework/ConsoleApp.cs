using System;
using System.Threading;

using NLog;

namespace CTS.Framework
{
    /// <summary>
    /// A console program's run: its parsed command line, and a system-wide named mutex that it
    /// holds until it is disposed.
    /// </summary>
    public class ConsoleApp : IDisposable
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
        private Mutex _mutex;

        public CommandLineParser CommandLineParser { get; }

        public ConsoleApp(string[] args)
        {
            CommandLineParser = new CommandLineParser(args);
        }

        /// <summary>Takes the mutex of this name without waiting; false when another run holds it.</summary>
        public bool AcquireMutex(string name)
        {
            Mutex mutex = new Mutex(false, String.Format(@"Global\ConsoleApp.{0}", name));
            try
            {
                if (!mutex.WaitOne(0))
                {
                    _log.Warn(String.Format("'{0}' is already running in another process", name));
                    mutex.Dispose();
                    return false;
                }
            }
            catch (AbandonedMutexException)
            {
                // the last holder ended without releasing it: the mutex is now ours
            }
            _mutex = mutex;
            return true;
        }

        public void Dispose()
        {
            if (_mutex == null)
                return;
            _mutex.ReleaseMutex();
            _mutex.Dispose();
            _mutex = null;
        }
    }
}
