using System;

namespace DalteNo.Configurations.Internals.Helpers
{
    /// <summary>
    /// Helper to retrieve the Runtime .Net Core version.
    /// </summary>
    public interface IFrameworkQuirksVersionHelper
    {
        /// <summary>
        /// Given a version from <see cref="!:https://github.com/dotnet/coreclr/blob/master/Documentation/building/versioning.md" />
        ///  return the corresponding framework quirk version.
        /// </summary>
        /// <returns><c>false</c> if the framework quirk version could not be determined, otherwise, <c>true</c>.</returns>
        bool TryGetQuirksVersion(out Version version);
    }
}
