/*
 * Runs FileProc's non-public Main by reflection against a temporary folder that each test creates
 * and deletes, capturing console output as the log. The tests configure TestImporter through its
 * static fields, then check the exit code, the log text, the names TestImporter received and which
 * files remain in the folder or its archive subfolder. The constructor resets that static state,
 * because otherwise one test's settings and imported names would carry into the next.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

using CTS.Framework;

using ICSharpCode.SharpZipLib.Zip;

using Xunit;

namespace CydeRex.FileProc.Tests
{
    /// <summary>
    /// Runs FileProc's own Main on a fresh folder and checks its exit code, log and files.
    /// </summary>
    public class FileProcTests : IDisposable
    {
        /// <summary>
        /// Main is private and static, so it is found with NonPublic | Static on the type loaded
        /// from the FileProc assembly, once for the whole class.
        /// </summary>
        private static readonly MethodInfo _main = Assembly.Load("FileProc").GetType("CydeRex.FileProcProgram")
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own empty folder.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

        public FileProcTests()
        {
            TestImporter.Folder = _dir;
            TestImporter.DeleteEmpty = false;
            TestImporter.Loop = false;
            TestImporter.Imported.Clear();
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private static (int Code, string Log) Run(params string[] args)
        {
            // Main's log output goes to the console, so Console.Out is swapped for a StringWriter,
            // and the finally block restores it even when Main throws.
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                // The args array is passed as Main's single parameter; the boxed int result is the
                // exit code.
                return ((int)_main.Invoke(null, new object[] { args }), log.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        private string Put(string name, string text)
        {
            string file = Path.Combine(_dir, name);
            // Names such as "archive/c.zip" or "newest/x.txt" need their subfolder created first.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void WithoutImporterPrintsUsage()
        {
            var (code, log) = Run();
            Assert.Equal(0, code);
            Assert.Contains("USAGE: FileProc -t FileImportPluginName", log);
        }

        [Fact]
        public void CommandLineTakesNameValuePairs()
        {
            // "stray" has no dash and "-" is too short, so both are skipped; "-v" is followed by
            // "-x", so it gets an empty string; which leaves t, v and x.
            var parsed = new CommandLineParser(new[] { "stray", "-t", "Name", "-v", "-x", "y", "-" }).Params;
            Assert.Equal(3, parsed.Count);
            Assert.Equal("Name", parsed["t"]);
            Assert.Equal("", parsed["v"]);
            Assert.Equal("y", parsed["x"]);
        }

        [Fact]
        public void ImportsInNameOrderAndArchivesTheSuccessfulOnes()
        {
            Put("b.txt", "bb");
            Put("a.txt", "a");
            Put("fail.txt", "f");
            Put("c.zip", "c");
            Put("archive/a.txt.zip", "");
            Put("archive/c.zip", "");

            var (code, log) = Run("-t", "testimporter");

            Assert.Equal(0, code);
            // The importer sees files in name order even though b.txt was written before a.txt.
            Assert.Equal(new[] { "a.txt", "b.txt", "c.zip", "fail.txt" }, TestImporter.Imported);
            Assert.Contains("4 files to process", log);
            // b.txt is the second of four files and holds 2 bytes.
            Assert.Contains("(2/4) b.txt (2 B)", log);
            Assert.Contains("done in 00:00:00", log);
            Assert.Contains("4 files processed", log);
            // GetFiles lists only the top folder, so only the failed file should be left there.
            Assert.Equal(new[] { "fail.txt" }, Array.ConvertAll(Directory.GetFiles(_dir), Path.GetFileName));
            // Because archive/a.txt.zip already exists, a.txt's archive is expected under a
            // different name, while b.txt gets the plain name.
            foreach (var (zip, name, text) in new[] { ("a.txt^A.zip", "a.txt", "a"), ("b.txt.zip", "b.txt", "bb") })
            {
                using (ZipFile archive = new ZipFile(Path.Combine(_dir, "archive", zip)))
                {
                    Assert.Equal(1, archive.Count);
                    Assert.Equal(name, archive[0].Name);
                    Assert.Equal(text, new StreamReader(archive.GetInputStream(archive[0])).ReadToEnd());
                }
            }
            // c.zip is already a zip and archive/c.zip is taken, so it is expected under a name
            // carrying today's date, with its content unwrapped.
            Assert.Equal("c", File.ReadAllText(Path.Combine(_dir, "archive", String.Format("c.{0:yyyyMMdd}.1.zip", DateTime.Today))));
            Assert.False(File.Exists(Path.Combine(_dir, "archive", "fail.txt.zip")));
        }

        [Fact]
        public void SkipsZeroByteFilesAndDeletesThemWhenAsked()
        {
            string empty = Put("empty.txt", "");

            // With DeleteEmpty false, the empty file is only logged and left in place; the second
            // run deletes it, and it never reaches ImportFile.
            Assert.Contains("0-byte file skipped [empty.txt]", Run("-t", "TestImporter").Log);
            Assert.True(File.Exists(empty));

            TestImporter.DeleteEmpty = true;
            Run("-t", "TestImporter");
            Assert.False(File.Exists(empty));
            Assert.Empty(TestImporter.Imported);
        }

        [Fact]
        public void EmptyFolderImportsLoopedFilesOnlyWhenLooping()
        {
            TestImporter.Looped.Clear();
            TestImporter.Looped.Add(Put("newest/x.txt", "x"));

            // The looped file sits in a subfolder, so the top folder has no files; it is imported
            // only once Loop is true, and its archive still lands under _dir/archive.
            var (code, log) = Run("-t", "TestImporter");
            Assert.Equal(0, code);
            Assert.Contains("No files to process.", log);
            Assert.Empty(TestImporter.Imported);

            TestImporter.Loop = true;
            Assert.Equal(0, Run("-t", "TestImporter").Code);
            Assert.Equal(new[] { "x.txt" }, TestImporter.Imported);
            Assert.True(File.Exists(Path.Combine(_dir, "archive", "x.txt.zip")));
        }

        [Fact]
        public void UnknownOrUnmarkedNameImportsNothing()
        {
            Put("a.txt", "a");
            var (code, log) = Run("-t", "UnmarkedImporter");
            Assert.Equal(0, code);
            // Without [FileImporter] nothing runs: the folder keeps just a.txt and no archive
            // folder appears.
            Assert.Contains("Not file importers found matching 'UnmarkedImporter'", log);
            Assert.Equal(new[] { "a.txt" }, Array.ConvertAll(Directory.GetFileSystemEntries(_dir), Path.GetFileName));
        }

        [Fact]
        public void MissingImportFolderEndsInExceptionHandler()
        {
            TestImporter.Folder = Path.Combine(_dir, "missing");
            var (code, log) = Run("-t", "TestImporter");
            Assert.Equal(-1, code);
            Assert.Contains("ERROR CTS.Framework.ExceptionHandler Invalid Path", log);
        }

        [Fact]
        public void SecondRunOfTheSameImporterIsRefused()
        {
            string file = Put("a.txt", "a");
            using (ManualResetEventSlim held = new ManualResetEventSlim())
            using (ManualResetEventSlim release = new ManualResetEventSlim())
            {
                // A mutex must be released by the thread that took it, so acquiring and disposing
                // both happen on this thread while the test waits on the events.
                Thread holder = new Thread(() =>
                {
                    using (ConsoleApp app = new ConsoleApp(new string[0]))
                    {
                        Assert.True(app.AcquireMutex("TestImporter"));
                        held.Set();
                        release.Wait();
                    }
                });
                holder.Start();
                held.Wait();
                Assert.Equal(-1, Run("-t", "TestImporter").Code);
                // Only the importer with the same mutex name is refused; a different name still
                // exits with 0.
                Assert.Equal(0, Run("-t", "UnmarkedImporter").Code);
                release.Set();
                holder.Join();
            }
            Assert.True(File.Exists(file));
            Assert.Empty(TestImporter.Imported);
            Assert.Equal(0, Run("-t", "TestImporter").Code);
            Assert.False(File.Exists(file));
        }
    }
}
