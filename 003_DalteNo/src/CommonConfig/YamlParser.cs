/*
 * Flattens the first YAML document's root mapping into a dictionary from dotted key paths to
 * scalar strings. For example, a nesting of api, then proxy, then enable: true yields
 * "api.proxy.enable" → "true". ParseCommonConfigIntoDictionary loads the stream and hands the root
 * mapping to RecurseYaml. RecurseYaml walks nested mappings, pushing and popping each key on one
 * shared path list. Sequences, non-scalar keys and empty scalar values add nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DalteNo.Utilities;
using YamlDotNet.RepresentationModel;

namespace DalteNo.CommonConfig
{
    public static class YamlParser
    {
        public static Dictionary<string, string> ParseCommonConfigIntoDictionary(Stream stream)
        {
            var dict = new Dictionary<string, string>();
            try
            {
                var yaml = new YamlStream();
                yaml.Load(new StreamReader(stream));

                // Only the first document is read; any further documents in the stream are
                // ignored.
                if (yaml.Documents.Count > 0)
                {
                    var mapping = yaml.Documents[0].RootNode as YamlMappingNode;
                    if (mapping != null)
                    {
                        RecurseYaml(mapping, new List<string>(), dict);
                    }
                }
            }
            catch(Exception e)
            {
                // Any failure, including malformed YAML, is only logged. The dictionary is
                // returned with whatever entries were added before the failure, possibly none.
                Logging.LogError("Error parsing YAML stream: {0}", e.ToString());
            }
            return dict;
        }

        private static void RecurseYaml(YamlNode currentNode, List<string> depthStack,
                                        Dictionary<string, string> configDictionary)
        {
            if (currentNode == null) {
                return;
            }

            var mapping = currentNode as YamlMappingNode;
            if (mapping != null)
            {
                foreach (var child in (mapping as YamlMappingNode).Children)
                {
                    var currentKey = child.Key as YamlScalarNode;
                    if (currentKey != null)
                    {
                        depthStack.Add(currentKey.Value);
                        var currentValue = child.Value as YamlScalarNode;
                        // An empty scalar is neither stored nor recursed into, so its key does not
                        // appear at all.
                        if (currentValue != null && !string.IsNullOrEmpty(currentValue.Value))
                        {
                            // Assigning through the indexer means a repeated flattened path keeps
                            // the last value instead of throwing.
                            configDictionary[string.Join(".", depthStack.ToArray())] = currentValue.Value;
                        }
                        else
                        {
                            var childMapping = child.Value as YamlMappingNode;
                            if (childMapping != null)
                            {
                                RecurseYaml(childMapping, depthStack, configDictionary);
                            }
                        }

                        if (depthStack.Count > 0)
                        {
                            // Removes the key pushed for this child so the next sibling's path
                            // starts from the parent's path.
                            depthStack.RemoveAt(depthStack.Count - 1);
                        }
                    }
                }
            }
        }
    }
}
