using System;

namespace CydeRex.Common
{
    /// <summary>
    /// Marks a class that FileProc may run as a file importer.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class FileImporterAttribute : Attribute
    {
    }
}
