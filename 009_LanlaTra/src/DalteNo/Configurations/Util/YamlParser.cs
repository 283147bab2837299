/*
 * Reads a YAML stream and turns the top-level mapping of its first document into a flat dictionary
 * whose keys are dotted paths, such as "a.b.c" for nested mappings a, b and c.
 * ParseCommonConfigIntoDictionary loads the stream and hands the root mapping to FlattenYaml,
 * which walks nested mappings recursively while sharing one path list and one dictionary.
 */
namespace DalteNo.Configurations.Util
{
    using System.IO;
    using System.Collections.Generic;

    using YamlDotNet.RepresentationModel;

    using Logs;

    public static class YamlParser
    {
        /// <summary>
        /// Converts the YAML stream to a dictionary.
        /// </summary>
        /// <param name="stream">YAML stream.</param>
        /// <returns>YAML dictionary.</returns>
        public static Dictionary<string, string> ParseCommonConfigIntoDictionary(Stream stream)
        {
            var yamlDict = new Dictionary<string, string>();

            try
            {
                var yaml = new YamlStream();

                yaml.Load(new StreamReader(stream));

                if (yaml.Documents.Count > 0)
                {
                    // A root that is not a mapping, such as a bare scalar or a sequence, yields an
                    // empty dictionary.
                    var mapping = yaml.Documents[0].RootNode as YamlMappingNode;
                    if (mapping != null)
                    {
                        FlattenYaml(mapping, new List<string>(), yamlDict);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Errors are logged, not thrown, so callers get an empty or partly filled
                // dictionary instead of an exception.
                Logging.LogError("Error parsing YAML stream: {0}", ex);
            }

            return yamlDict;
        }

        /// <summary>
        /// Flattens the yaml.
        /// </summary>
        /// <param name="rootNode">Root YAML node.</param>
        /// <param name="list">List.</param>
        /// <param name="yamlDictionary">Dictionary of key-value pairs.</param>
        private static void FlattenYaml(
            YamlNode rootNode, 
            List<string> list, 
            Dictionary<string, string> yamlDictionary)
        {
            if (rootNode == null)
            {
                return;
            }

            var node = rootNode as YamlMappingNode;
            if (node != null)
            {
                foreach (var child in node.Children)
                {
                    var key = child.Key as YamlScalarNode;
                    if (key != null)
                    {
                        // The key is pushed onto the shared path so nested values get joined keys,
                        // and it is popped below once the child is handled.
                        list.Add(key.Value);

                        var value = child.Value as YamlScalarNode;
                        // Empty scalars are skipped, and sequence values are neither stored nor
                        // descended into.
                        if (value != null && !string.IsNullOrEmpty(value.Value))
                        {
                            // A later duplicate path overwrites an earlier one.
                            yamlDictionary[string.Join(".", list.ToArray())] = value.Value;
                        }
                        else
                        {
                            var valueNode = child.Value as YamlMappingNode;

                            if (valueNode != null)
                            {
                                FlattenYaml(valueNode, list, yamlDictionary);
                            }
                        }

                        if (list.Count > 0)
                        {
                            list.RemoveAt(list.Count - 1);
                        }
                    }
                }
            }
        }
    }
}
