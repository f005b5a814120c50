/*
 * Runs the file-importer type named by the -t argument over the files in that importer's folder
 * and archives each file it imports successfully. Main checks the arguments, stores the name in
 * _typeName, takes a mutex keyed on that name and then calls DoWork. DoWork finds the importer
 * types through LoadTypesToExecute, which reads _typeName, so Main must set it first. For each
 * file it calls ImportFile, then either zips the file into an archive subfolder through ZipFile
 * or, for a .zip file, moves it there under a new name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using CTS.Framework;

using Humanizer;

using NLog;

using CydeRex.Common;

using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;

namespace CydeRex
{
    internal class FileProcProgram
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared between Main, which sets it from the -t value, and LoadTypesToExecute, which
        /// matches type names against it.
        /// </summary>
        private static string _typeName = "";

        private static int Main(string[] args)
        {
            try
            {
                using (ConsoleApp app = new ConsoleApp(args))
                {
                    // 1: validate we have everything required;
                    //  - at least one file importer specified on command line
                    //  - only one type of file importer
                    if ((app.CommandLineParser.Params.Count == 0) || (!app.CommandLineParser.Params.ContainsKey("t")))
                    {
                        _log.Error("no importer specified on command line");
                        Console.WriteLine("\r\n\r\nUSAGE: FileProc -t FileImportPluginName\r\n\r\n");
                        return 0;
                    }
                    _typeName = app.CommandLineParser.Params["t"];


                    // 2: ensure only one at a time
                    if (!app.AcquireMutex(_typeName)) return -1;


                    // 3: load our file importers and process
                    return DoWork();
                }
            }
            catch (Exception e)
            {
                // Any exception from setup, scanning or importing ends the whole run with -1, so
                // files not yet reached stay where they are.
                ExceptionHandler.Handle(e, null);
                return -1;
            }
        }

        private static int DoWork()
        {
            // Every matching type found across the scanned assemblies is returned, and each one
            // gets its own instance and file pass below.
            List<Type> fileImporters = LoadTypesToExecute();
            if (fileImporters.Count == 0)
            {
                _log.Info("Not file importers found matching '{0}'", _typeName);
                return 0;
            }

            foreach (Type importerType in fileImporters)
            {
                // Activator.CreateInstance(Type) requires the importer type to have a
                // parameterless constructor.
                IFileImporter fileImporter = Activator.CreateInstance(importerType) as IFileImporter;

                // GetFilesToProcess throws when ImportPath does not exist, and Main's handler then
                // ends the run.
                List<string> files = GetFilesToProcess(fileImporter.ImportPath, fileImporter.ImportFilespec);
                // LoopFile is consulted only when nothing matches the filespec and the importer
                // sets LoopNewestFile.
                if ((files.Count == 0) && (fileImporter.LoopNewestFile)) files = fileImporter.LoopFile();

                if (files.Count == 0)
                {
                    _log.Info("No files to process.");
                    continue;
                }

                // otherwise, try to process
                _log.Info(String.Format("{0:n0} files to process", files.Count));
                // Counts only non-empty files, so the progress line and the final total leave out
                // skipped files. For example, with five files of which one is empty, the last
                // progress line reads (4/5) and "4 files processed" is logged.
                int counter = 0;
                foreach (string file in files)
                {
                    FileInfo fileInfo = new FileInfo(file);

                    // Check for zero'byte files
                    if (fileInfo.Length == 0)
                    {
                        _log.Info(string.Format("0-byte file skipped [{0}]", fileInfo.Name));
                        // A failed delete is only logged, and the loop moves on to the next file.
                        if (fileImporter.DeleteEmptyFile)
                        {
                            try
                            {
                                File.Delete(fileInfo.FullName);
                                _log.Trace(String.Format("deleted '{0}'", fileInfo.FullName));
                            }
                            catch (Exception e)
                            {
                                _log.Error(e);
                            }
                        }
                        continue;
                    }

                    // Process/import the file
                    counter++;
                    // Humanizer formats the byte length with one optional decimal, so 1536 bytes
                    // shows as "1.5 KB".
                    _log.Info(String.Format("({0:n0}/{1:n0}) {2} ({3:n0})", counter, files.Count, fileInfo.Name,
                        fileInfo.Length.Bytes().Humanize("#.#")));
                    Stopwatch sw = Stopwatch.StartNew();
                    ServiceResult result = fileImporter.ImportFile(fileInfo);
                    sw.Stop();
                    // Only the Hours, Minutes and Seconds parts are printed, each padded to two
                    // digits, so 65 seconds shows as 00:01:05.
                    _log.Info(String.Format("done in {0:0#}:{1:0#}:{2:0#}", sw.Elapsed.Hours, sw.Elapsed.Minutes,
                        sw.Elapsed.Seconds));

                    // Move to the archive folder
                    if (result.Successful)
                    {
                        // Archived files go into an archive subfolder of ImportPath. When the
                        // result is unsuccessful the file is left in place.
                        string archiveFolder = Path.Combine(fileImporter.ImportPath, "archive");
                        if (!Directory.Exists(archiveFolder))
                        {
                            Directory.CreateDirectory(archiveFolder);
                            _log.Info(String.Format("created archive folder '{0}'", archiveFolder));
                        }

                        // The extension test is case-insensitive, so ".ZIP" files are also moved
                        // rather than zipped again.
                        if (fileInfo.Extension.ToLower() != ".zip")
                        {
                            string targetFile = Path.Combine(archiveFolder,
                                string.Format("{0}.zip", fileInfo.Name));
                            _log.Info(String.Format("zipping '{0}' to '{1}'", fileInfo.Name,
                                targetFile));
                            // ZipFile picks a ^A, ^B… name if the target already exists. The
                            // source is deleted only after ZipFile returns without throwing.
                            ZipFile(file, targetFile);
                            File.Delete(file);
                        }
                        else
                        {
                            string targetFile = Path.Combine(archiveFolder, fileInfo.Name);
                            int suffix = 0;
                            while (File.Exists(targetFile))
                            {
                                suffix++;
                                // Each clash builds a name from today's date and the next number:
                                // when "data.zip" exists, it tries data.<yyyyMMdd>.1.zip, then .2,
                                // and so on until the name is free.
                                targetFile = string.Format("{0}.{1:yyyyMMdd}.{2}{3}", Path.GetFileNameWithoutExtension(fileInfo.FullName), DateTime.Today, suffix, fileInfo.Extension);
                                targetFile = Path.Combine(archiveFolder, targetFile);
                            }

                            File.Move(file, targetFile);
                        }
                    }
                }
                _log.Info("{0} files processed", counter);
            }

            return 0;
        }

        private static void ZipFile(string file, string zipFile)
        {
            FileInfo sourceFileInfo = new FileInfo(file);
            FileInfo zipFileInfo = new FileInfo(zipFile);

            // The letter suffix goes on the name without ".zip", so the existing ".zip" extension
            // stays at the end.
            if (File.Exists(zipFile))
            {
                bool found = true;
                char letter = 'A';
                do
                {
                    // Tries suffixes ^A, ^B and so on until a free name is
                    // found, e.g. "sales.csv.zip" becomes "sales.csv^A.zip".
                    string suffixedName = String.Format("{0}^{1}{2}", Path.GetFileNameWithoutExtension(zipFileInfo.Name), letter, zipFileInfo.Extension);
                    zipFile = Path.Combine(zipFileInfo.Directory.FullName, suffixedName);

                    found = File.Exists(zipFile);
                    letter++;
                } while (found);
            }

            using (ZipOutputStream zipStream = new ZipOutputStream(File.Create(zipFile)))
            {
                // Sets compression level 6 on SharpZipLib's 0–9 scale.
                zipStream.SetLevel(6);

                using (FileStream readStream = File.OpenRead(file))
                {
                    // The whole file is buffered in memory so that its size and CRC can be set on
                    // the entry before the entry is written.
                    byte[] content = new byte[readStream.Length];
                    readStream.Read(content, 0, content.Length);

                    ZipEntry zipEntry = new ZipEntry(sourceFileInfo.Name);
                    zipEntry.DateTime = sourceFileInfo.LastWriteTime;
                    zipEntry.Size = readStream.Length;

                    readStream.Close();
                    Crc32 crc = new Crc32();
                    crc.Reset();
                    crc.Update(content);
                    // Size and Crc are set before PutNextEntry so that the local header of the
                    // entry carries them.
                    zipEntry.Crc = crc.Value;

                    zipStream.PutNextEntry(zipEntry);
                    zipStream.Write(content, 0, content.Length);
                    // Finish writes the zip central directory, which the archive needs in order to
                    // be readable.
                    zipStream.Finish();
                    zipStream.Close();
                }
            }
        }

        private static List<string> GetFilesToProcess(string path, string fileSpec)
        {
            if (!Directory.Exists(path))
                throw new ArgumentException(string.Format("Invalid Path: '{0}'", path));

            _log.Info(String.Format("Looking for '{0}' in '{1}'", fileSpec, path));
            // Directory.GetFiles searches only the top directory here, so files already moved into
            // the archive subfolder are not picked up again.
            string[] files = Directory.GetFiles(path, fileSpec);
            List<string> targetFiles = new List<string>();
            for (int i = 0; i < files.Length; i++)
                targetFiles.Add(files[i]);
            // Files are imported in the sorted order of their full paths, so names that sort
            // earlier are processed first.
            targetFiles.Sort();
            return targetFiles;
        }

        private static List<string> GetAssembliesToScan(string baseFolder)
        {
            List<string> targetFiles = new List<string>();
            // Only assemblies named CydeRex*.dll in the application folder are scanned for
            // importers.
            string[] files = Directory.GetFiles(baseFolder, "CydeRex*.dll");
            // The paths returned are full paths. Path.Combine in LoadTypesToExecute returns a
            // rooted second argument unchanged, so they still resolve.
            for (int i = 0; i < files.Length; i++) targetFiles.Add(files[i]);
            return targetFiles;
        }

        private static List<Type> LoadTypesToExecute()
        {
            // find assemblies to scan
            string baseFolder = AppDomain.CurrentDomain.BaseDirectory;
            List<Type> targetTypes = new List<Type>();
            List<string> assemblies = GetAssembliesToScan(baseFolder);
            foreach (string assemblyName in assemblies)
            {
                try
                {
                    string assemblyFile = Path.Combine(baseFolder, assemblyName);
                    Assembly assembly = Assembly.LoadFrom(assemblyFile);

                    // check for the attribute
                    try
                    {
                        // Assemblies without AssemblyHasModulesAttribute are skipped. If the
                        // attribute lookup itself throws, the assembly is scanned anyway.
                        AssemblyHasModulesAttribute attr =
                            (AssemblyHasModulesAttribute)Attribute.GetCustomAttribute(assembly,
                                typeof(AssemblyHasModulesAttribute), false);
                        if (attr == null)
                            continue;
                    }
                    catch (Exception)
                    {
                    }

                    foreach (Module module in assembly.GetModules())
                        foreach (Type type in module.GetTypes())
                        {
                            FileImporterAttribute attr =
                                (FileImporterAttribute)Attribute.GetCustomAttribute(type,
                                    typeof(FileImporterAttribute), false);
                            if (attr == null)
                                continue;

                            // The match uses the type's simple name, ignoring case and namespace.
                            // Equal names in several assemblies all get added, and DoWork runs
                            // each one.
                            if (type.Name.ToLower() == _typeName.ToLower())
                            {
                                _log.Debug(string.Format("Found type '{0}'", type.Name));
                                // found our guy
                                targetTypes.Add(type);
                            }
                        }
                }
                catch (Exception e)
                {
                    // An assembly that fails to load or to list its types is logged and skipped,
                    // and the scan goes on with the rest.
                    _log.Error(e, String.Format("failed to scan '{0}'", assemblyName));
                }
            }
            return targetTypes;
        }
    }
}
