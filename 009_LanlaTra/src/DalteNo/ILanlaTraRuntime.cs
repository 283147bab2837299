/*
 * Describes the host runtime: CLR generation flags, target framework version and IIS version
 * string.
 */
using System;

namespace DalteNo
{
    public interface ILanlaTraRuntime
    {
        bool IsClr2 { get; }

        bool IsClr4 { get; }

        bool IsCoreClr { get; }

        Version TargetFramework { get; }
        
        string IisVersion { get; }
    }
}
