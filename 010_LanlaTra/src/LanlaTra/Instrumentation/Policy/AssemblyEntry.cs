/*
 * Reads the assembly child elements of a policy node into entries of a name plus minimum and
 * optional maximum version. Each element is checked in order, and the first missing or malformed
 * value aborts the whole parse with a PolicyFileException naming the offending values. Versions
 * must have exactly four dotted parts and must parse as System.Version, and a maximum may not be
 * lower than the minimum. A node without assembly children yields an empty list, never null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace LanlaTra.Instrumentation.Policy
{
    /// <summary>
    /// MaxVersion is null when the policy gave no maximum; CreateFromXml always fills MinVersion
    /// even though the type allows null.
    /// </summary>
    public record AssemblyEntry(string Name, Version? MinVersion, Version? MaxVersion);

    public class AssemblyList
    {
        /// <summary>
        /// Only the constructor assigns this, so the list stays fixed after creation.
        /// </summary>
        public IReadOnlyList<AssemblyEntry> AssemblyEntries { get; private set; }

        public AssemblyList(AssemblyEntry[] assemblyEntries)
        {
            AssemblyEntries = assemblyEntries;
        }

        public static AssemblyList CreateFromXml(XmlNode node)
        {
            var assemblyEntriesList = new List<AssemblyEntry>();
            // The relative XPath selects only direct children named assembly, not deeper
            // descendants.
            XmlNodeList? xmlNodeList = node.SelectNodes("assembly");
            if (xmlNodeList != null)
            {
                foreach (XmlNode? sigNode in xmlNodeList)
                {
                    var name = sigNode.Attributes?["name"]?.Value;
                    var minVersion = sigNode.Attributes?["minVersion"]?.Value;
                    var maxVersion = sigNode.Attributes?["maxVersion"]?.Value;

                    // A name made only of whitespace is rejected the same as a missing one.
                    if (name is null || string.IsNullOrWhiteSpace(name))
                    {
                        throw new PolicyFileException($"Missing or empty name in method assembly: name=\"{name}\"");
                    }

                    if (minVersion is null || string.IsNullOrWhiteSpace(minVersion))
                    {
                        throw new PolicyFileException($"Missing or empty minimum version in method assembly: name=\"{name}\" minVersion=\"{minVersion}\"");
                    }

                    // The dot count is checked first because Version.TryParse accepts two to four
                    // components: "1.2" would parse but is refused here.
                    if (!IsValidVersionFormat(minVersion))
                    {
                        throw new PolicyFileException($"Invalid minimum version in assembly-entry: name=\"{name}\" minVersion=\"{minVersion}\". Version in policy requires format [Major].[Minor].[Build].[Revision]");
                    }

                    // A string with three dots can still fail here, such as "1.2.3.x" or "1..2.3".
                    if (!Version.TryParse(minVersion, out var parsedMinVersion))
                    {
                        throw new PolicyFileException($"Invalid minimum version in assembly-entry: name=\"{name}\" minVersion=\"{minVersion}\"");
                    }

                    Version? parsedMaxVersion = null;
                    // A blank maxVersion attribute counts as absent and leaves the maximum null.
                    if (maxVersion is not null && !string.IsNullOrWhiteSpace(maxVersion))
                    {
                        if (!IsValidVersionFormat(maxVersion))
                        {
                            throw new PolicyFileException($"Invalid maximum version in assembly-entry: name=\"{name}\" maxVersion=\"{maxVersion}\". Version in policy requires format [Major].[Minor].[Build].[Revision]");
                        }

                        if (!Version.TryParse(maxVersion, out parsedMaxVersion))
                        {
                            throw new PolicyFileException($"Invalid maximum version in assembly-entry: name=\"{name}\" maxVersion=\"{maxVersion}\"");
                        }

                        if (parsedMinVersion > parsedMaxVersion)
                        {
                            throw new PolicyFileException(
                                $"Invalid maxVersion is less than minVersion in assembly-entry: name=\"{name}\" minVersion=\"{minVersion}\" maxVersion=\"{maxVersion}\"");
                        }
                    }

                    assemblyEntriesList.Add(new AssemblyEntry(name, parsedMinVersion, parsedMaxVersion));
                }
            }

            if (assemblyEntriesList.Count > 0)
            {
                return new AssemblyList(assemblyEntriesList.ToArray());
            }

            // With no entries collected, an empty array is still wrapped so callers always get a
            // list.
            return new AssemblyList(Array.Empty<AssemblyEntry>());
        }

        /// <summary>
        /// Only the dots are counted, so "..." passes this check and is left for Version.TryParse
        /// to reject.
        /// </summary>
        private static bool IsValidVersionFormat(string versionString)
        {
            // Valid formats: A.B.C.D
            return versionString.Count(c => c == '.') == 3;
        }
    }
}
