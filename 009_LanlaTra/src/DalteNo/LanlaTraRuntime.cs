/*
 * Holds runtime details given to the constructor and exposes them as get-only properties that
 * cannot change afterward.
 */
using System;

namespace DalteNo
{
    public class LanlaTraRuntime : ILanlaTraRuntime
    {
        public bool IsClr2 { get; }
        public bool IsClr4 { get; }
        public bool IsCoreClr { get; }
        public Version TargetFramework { get; }
        public string IisVersion { get; }

        /// <summary>
        /// Each argument is stored unchanged, and the three CLR flags are set independently, so any
        /// combination of them can be true.
        /// </summary>
        public LanlaTraRuntime(bool isClr2, bool isClr4, bool isCoreClr,
            Version targetFramework, string iisVersion)
        {
            IsClr2 = isClr2;
            IsClr4 = isClr4;
            IsCoreClr = isCoreClr;
            TargetFramework = targetFramework;
            IisVersion = iisVersion;
        }
    }
}
