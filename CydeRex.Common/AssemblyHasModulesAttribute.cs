using System;

namespace CydeRex.Common
{
    /// <summary>
    /// Marks an assembly whose types FileProc scans for file importers.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class AssemblyHasModulesAttribute : Attribute
    {
    }
}
