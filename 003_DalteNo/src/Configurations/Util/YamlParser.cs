/*
 * Flattens YAML mappings into a dictionary with dotted keys. ParseCommonConfigIntoDictionary loads
 * every document in the stream and passes each mapping root to the recursive ParseYamlNode. That
 * method shares one parents list, used as a key-path stack, and one output dictionary. For
 * example, agent: { assess: { enable: true } } becomes "agent.assess.enable" = "true". Sequences,
 * non-scalar keys and empty scalar values are dropped. Any exception is logged, and whatever was
 * collected before it is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DalteNo.Logs;
using YamlDotNet.RepresentationModel;

namespace DalteNo.Configurations.Util
{
    public static class YamlParser
    {
        public static Dictionary<string, string> ParseCommonConfigIntoDictionary(Stream stream)
        {
            Dictionary<string, string> conf = new Dictionary<string, string>();
            
            try
            {
                YamlStream yaml = new YamlStream();

                // "Document" => Treat each document as a yaml mapping entry
                // i.e. Telrario: { agent: { assess: false }} is the same as Telrario: { agent: { assess: false }}
                yaml.Load(new StreamReader(stream));

                // Go through all the "Documents"
                int documentCount = yaml.Documents.Count;
                for (int i = 0; i < documentCount; ++i)
                {
                    // A document whose root is not a mapping, such as a lone scalar or a sequence,
                    // is skipped. Each document starts with a fresh, empty key path.
                    if ((yaml.Documents[i].RootNode as YamlMappingNode) is YamlMappingNode node)
                    {
                        ParseYamlNode(node, new List<string>(), conf);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogError("Error parsing YAML stream: {0}", ex);
            }

            return conf;
        }

        /// <summary>
        /// Recursive method that will parse out the yaml node into a dictionary
        /// </summary>
        private static void ParseYamlNode(
            YamlNode node,
            List<string> parents,
            Dictionary<string, string> conf)
        {
            // Entries are added only from mapping nodes. Any other node kind passed in is ignored.
            if (node == null)
            {
                return;
            }

            if (node is YamlMappingNode mappingNode)
            {
                foreach (var child in mappingNode.Children)
                {
                    if (child.Key is YamlScalarNode yamlKey)
                    {
                        // Pushes this key so that nested values are joined under it.
                        parents.Add(yamlKey.Value);

                        // An empty value such as "key:" with nothing after it leaves the key
                        // absent. Sequence values match neither branch and are ignored.
                        if (child.Value is YamlScalarNode yamlNode && !string.IsNullOrEmpty(yamlNode.Value))
                        {
                            // Later duplicates overwrite earlier ones, so a key repeated in a
                            // later document wins.
                            conf[string.Join(".", parents.ToArray())] = yamlNode.Value;
                        }
                        else if (child.Value is YamlMappingNode mapping)
                        {
                            ParseYamlNode(mapping, parents, conf);
                        }

                        if (parents.Count > 0)
                        {
                            // Pops the key pushed above so that the next sibling does not inherit
                            // it. The recursive call restores the list to the same depth before
                            // returning.
                            parents.RemoveAt(parents.Count - 1);
                        }
                    }
                }
            }
        }
    }
}
