using System;
using System.Collections.Generic;
using System.IO;

using CTS.Framework;

using CydeRex.Common;

using NLog;

[assembly: AssemblyHasModules]

namespace CydeRex.Example
{
    /// <summary>
    /// The example importer: logs the line count of each *.txt file in the folder named by the
    /// IMPORT_PATH environment variable.
    /// </summary>
    [FileImporter]
    public class LineCountImporter : IFileImporter
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        public string ImportPath => Path.GetFullPath(Environment.GetEnvironmentVariable("IMPORT_PATH") ?? "");
        public string ImportFilespec => "*.txt";
        public bool DeleteEmptyFile => true;
        public bool LoopNewestFile => false;

        public List<string> LoopFile()
        {
            return new List<string>();
        }

        public ServiceResult ImportFile(FileInfo file)
        {
            _log.Info(String.Format("'{0}' has {1:n0} lines", file.Name, File.ReadAllLines(file.FullName).Length));
            return new ServiceResult { Successful = true };
        }
    }
}
