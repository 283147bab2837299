using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace DalteNo.Utilities
{
    /// <summary>
    /// Parses a .NET target framework into a `System.Version`.
    /// </summary>
    public class TargetFrameworkVersionParser
    {
        /// <summary>
        /// Returns true with a version whenever the name is null or the regex captures a major
        /// digit; any other input gives false and a null version.
        /// </summary>
        public bool TryParse(string? targetFrameworkName, [NotNullWhen(true)] out Version? targetFrameworkVersion)
        {
            if (targetFrameworkName is null)
            {
                // If the project target framework is not set,
                // then it indicates that it is legacy .NET Framework, and therefore .net 4.0
                targetFrameworkVersion = new Version(4, 0);
                return true;
            }

            // Each component matches one or more digits, so "Version=v4.7.2" gives 4.7.2 and
            // "v10.0" gives 10.0.
            var match = Regex.Match(targetFrameworkName, @"^.+Version ?= ?v(?<major>\d+)(\.(?<minor>\d+)(\.(?<build>\d+)(\.(?<revision>\d+))?)?)?$", RegexOptions.IgnoreCase);

            // On a failed match every group reports Success as false, so the major check below
            // covers the no-match case.
            var majorGroup = match.Groups["major"];
            var minorGroup = match.Groups["minor"];
            var buildGroup = match.Groups["build"];
            var revisionGroup = match.Groups["revision"];

            // It's not possible to not have a major version.
            if (!majorGroup.Success || !int.TryParse(majorGroup.Value, out var major))
            {
                targetFrameworkVersion = null;
            }
            else
            {
                // If we don't have a minor version, fill it in as zero.
                if (!minorGroup.Success || !int.TryParse(minorGroup.Value, out var minor))
                {
                    // Missing components are left out rather than zeroed beyond minor, so "v4"
                    // gives 4.0 and "v4.7" gives 4.7 with build and revision undefined.
                    targetFrameworkVersion = new Version(major, 0);
                }
                else
                {
                    if (!buildGroup.Success || !int.TryParse(buildGroup.Value, out var build))
                    {
                        targetFrameworkVersion = new Version(major, minor);
                    }
                    else
                    {
                        if (!revisionGroup.Success || !int.TryParse(revisionGroup.Value, out var revision))
                        {
                            targetFrameworkVersion = new Version(major, minor, build);
                        }
                        else
                        {
                            targetFrameworkVersion = new Version(major, minor, build, revision);
                        }
                    }
                }
            }

            return targetFrameworkVersion is not null;
        }
    }
}
