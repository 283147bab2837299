/*
 * Reads the running app's target framework name from AppContext and lets the injected parser turn
 * it into a quirks version.
 */
using DalteNo.Utilities;
using System;
using System.Diagnostics.CodeAnalysis;

namespace DalteNo.Configurations.Internals.Helpers
{
    /// <summary>
    /// Utility to get the current version of the TargetFramework.
    /// </summary>
    public class FrameworkQuirksVersionHelper : IFrameworkQuirksVersionHelper
    {
        private readonly TargetFrameworkVersionParser _frameworkVersionParser;

        public FrameworkQuirksVersionHelper(TargetFrameworkVersionParser frameworkVersionParser)
        {
            _frameworkVersionParser = frameworkVersionParser;
        }

        public bool TryGetQuirksVersion([NotNullWhen(true)] out Version version)
        {
            string targetFrameworkName = GetTargetFrameworkName();

            // Success and version come straight from the parser; version is non-null only when
            // true is returned.
            return _frameworkVersionParser.TryParse(targetFrameworkName, out version);
        }

        /// <summary>
        /// Read on every call, not cached; AppContext can report null here.
        /// </summary>
        private static string GetTargetFrameworkName() =>
            AppContext.TargetFrameworkName;
    }
}
