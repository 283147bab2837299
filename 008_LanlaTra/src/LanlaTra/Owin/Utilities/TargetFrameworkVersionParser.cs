/*
 * Pulls a Version out of a target framework name by matching the trailing "Version=v" digits with
 * a regex and building the Version from however many parts matched. Null, empty or non-matching
 * input returns false with a null version; otherwise it returns true with two, three or four
 * parts.
 */
using System;
using System.Text.RegularExpressions;

namespace LanlaTra.Owin.Utilities
{
    public class TargetFrameworkVersionParser
    {
        public bool TryParse(string targetFrameworkName, out Version targetFrameworkVersion)
        {
            if (string.IsNullOrEmpty(targetFrameworkName))
            {
                targetFrameworkVersion = null;

                return false;
            }

            // Each version part is one or more digits, so ".NETFramework,Version=v4.7.1" yields
            // 4.7.1 and "v4.10" yields 4.10. Case is ignored and spaces around "=" are optional.
            var match = Regex.Match(targetFrameworkName,
                @"^.+Version ?= ?v(?<major>\d+)(\.(?<minor>\d+)(\.(?<build>\d+)(\.(?<revision>\d+))?)?)?$",
                RegexOptions.IgnoreCase);

            var majorGroup = match.Groups["major"];
            var minorGroup = match.Groups["minor"];
            var buildGroup = match.Groups["build"];
            var revisionGroup = match.Groups["revision"];

            // A failed match leaves every group unsuccessful, so non-matching names end here, as
            // does a major part too large for int.
            if (!majorGroup.Success || !int.TryParse(majorGroup.Value, out var major))
            {
                targetFrameworkVersion = null;

                return false;
            }

            // With no minor part, as in "v4", the result is 4.0; a minor part too large for int
            // also ends here.
            if (!minorGroup.Success || !int.TryParse(minorGroup.Value, out var minor))
            {
                targetFrameworkVersion = new Version(major, 0);

                return true;
            }

            if (!buildGroup.Success || !int.TryParse(buildGroup.Value, out var build))
            {
                targetFrameworkVersion = new Version(major, minor);

                return true;
            }

            // Without a revision part, "v4.7.1" gives a Version whose Revision reads -1.
            if (!revisionGroup.Success || !int.TryParse(revisionGroup.Value, out var revision))
            {
                targetFrameworkVersion = new Version(major, minor, build);
            }
            else
            {
                targetFrameworkVersion = new Version(major, minor, build, revision);
            }

            return true;
        }
    }
}
