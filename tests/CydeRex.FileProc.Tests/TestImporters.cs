using System.Collections.Generic;
using System.IO;

using CTS.Framework;

using CydeRex.Common;

[assembly: AssemblyHasModules]

namespace CydeRex.FileProc.Tests
{
    /// <summary>
    /// The importer the tests run: set up through its static fields; files named "fail*" fail.
    /// </summary>
    [FileImporter]
    public class TestImporter : IFileImporter
    {
        public static string Folder;
        public static bool DeleteEmpty;
        public static bool Loop;
        public static List<string> Looped = new List<string>();
        public static List<string> Imported = new List<string>();

        public string ImportPath => Folder;
        public string ImportFilespec => "*";
        public bool DeleteEmptyFile => DeleteEmpty;
        public bool LoopNewestFile => Loop;

        public List<string> LoopFile()
        {
            return Looped;
        }

        public ServiceResult ImportFile(FileInfo file)
        {
            Imported.Add(file.Name);
            return new ServiceResult { Successful = !file.Name.StartsWith("fail") };
        }
    }

    /// <summary>
    /// Named like an importer but without [FileImporter]: FileProc passes it over.
    /// </summary>
    public class UnmarkedImporter
    {
    }
}
