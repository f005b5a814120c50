using System.Collections.Generic;
using System.IO;

using CTS.Framework;

namespace CydeRex.Common
{
    /// <summary>
    /// A file-import plugin that FileProc runs: it names its folder and file spec, and imports one
    /// file at a time.
    /// </summary>
    public interface IFileImporter
    {
        string ImportPath { get; }
        string ImportFilespec { get; }
        bool DeleteEmptyFile { get; }
        bool LoopNewestFile { get; }

        /// <summary>The files to import when the folder has none and LoopNewestFile is true.</summary>
        List<string> LoopFile();

        ServiceResult ImportFile(FileInfo file);
    }
}
