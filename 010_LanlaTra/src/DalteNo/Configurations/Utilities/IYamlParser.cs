/*
 * Parses a YAML stream into settings keyed by name, reporting the outcome through parseResult.
 */
using System.Collections.Generic;
using System.IO;

namespace DalteNo.Configurations.Utilities
{
    public interface IYamlParser
    {
        Dictionary<string, YamlSetting> Parse(Stream stream, out ParseResult parseResult);
    }
}
