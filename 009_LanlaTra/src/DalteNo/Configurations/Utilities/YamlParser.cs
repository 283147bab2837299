/*
 * Turns the first document of a YAML stream into a flat dictionary whose keys join nested mapping
 * keys with dots. Two walkers do this: one keeps each setting's line and columns and reports a
 * parse failure in a result object, and the other keeps only string values and logs any failure.
 * Both share a key list used as a path stack, pushing a key before visiting its value and popping
 * it after. Sequence values and non-scalar keys are skipped, and empty scalars become null.
 */
using DalteNo.Logs;
using System;
using System.Collections.Generic;
using System.IO;
using YamlDotNet.RepresentationModel;

namespace DalteNo.Configurations.Utilities
{
    public class YamlParser : IYamlParser
    {
        /// <summary>
        /// Flattens the first YAML document's root mapping into dotted keys like
        /// ParseCommonConfigIntoDictionary, keeping where each setting stands in the file. A stream
        /// that is not valid YAML gives no settings and a result that says where it failed.
        /// </summary>
        public Dictionary<string, YamlSetting> Parse(Stream stream, out ParseResult parseResult)
        {
            var settings = new Dictionary<string, YamlSetting>();
            // Starts valid; only a YamlException replaces it, and other exceptions propagate out
            // of this method.
            parseResult = new ParseResult { IsValid = true };

            try
            {
                var yamlStream = new YamlStream();
                yamlStream.Load(new StreamReader(stream));
                // An empty stream, or a root that is a sequence or scalar, yields no settings but
                // still counts as valid.
                if (yamlStream.Documents.Count > 0 && yamlStream.Documents[0].RootNode is YamlMappingNode rootNode)
                {
                    AddSettings(rootNode, new List<string>(), settings);
                }
            }
            catch (YamlDotNet.Core.YamlException e)
            {
                parseResult = new ParseResult
                {
                    IsValid = false,
                    LineNumber = (int)e.Start.Line,
                    StartColumn = (int)e.Start.Column,
                    EndColumn = (int)e.End.Column,
                    Error = e.Message
                };
                // Ensures a failed parse returns no settings at all.
                settings.Clear();
            }

            return settings;
        }

        /// <summary>
        /// Depth-first walk; for {db: {host: x}} the key list goes [db], then [db, host], producing
        /// the entry "db.host" = x.
        /// </summary>
        private void AddSettings(YamlMappingNode node, List<string> key, Dictionary<string, YamlSetting> settings)
        {
            foreach (var child in node.Children)
            {
                if (!(child.Key is YamlScalarNode keyNode))
                    continue;

                key.Add(keyNode.Value);
                switch (child.Value)
                {
                    case YamlScalarNode valueNode:
                        var name = string.Join(".", key.ToArray());
                        // Indexer assignment means a repeated dotted name keeps the last value
                        // seen.
                        settings[name] = new YamlSetting(name)
                        {
                            Value = string.IsNullOrEmpty(valueNode.Value) ? null : valueNode.Value,
                            UserKey = name,
                            Line = (int)keyNode.Start.Line,
                            KeyColumn = (int)keyNode.Start.Column,
                            ValueColumn = (int)valueNode.Start.Column
                        };
                        break;
                    case YamlMappingNode mappingNode:
                        AddSettings(mappingNode, key, settings);
                        break;
                }

                // Popping here restores the path for the next sibling; the recursive call has
                // already popped its own keys.
                key.RemoveAt(key.Count - 1);
            }
        }

        /// <summary>
        /// Any exception is logged and swallowed; callers get whatever was collected, which is
        /// empty when loading fails.
        /// </summary>
        public Dictionary<string, string> ParseCommonConfigIntoDictionary(Stream stream)
        {
            var commonConfigDictionary = new Dictionary<string, string>();

            try
            {
                var yamlStream = new YamlStream();
                yamlStream.Load(new StreamReader(stream));
                if (yamlStream.Documents.Count > 0)
                {
                    var rootNode = yamlStream.Documents[0].RootNode as YamlMappingNode;
                    if (rootNode != null)
                        AddSubCollection(rootNode, new List<string>(), commonConfigDictionary);
                }
            }
            catch (Exception e)
            {
                Logging.LogError("Error parsing YAML stream: {0}", e);
            }

            return commonConfigDictionary;
        }

        private void AddSubCollection(YamlNode node, List<string> key, Dictionary<string, string> commonConfigDictionary)
        {
            // These guards let a null or non-mapping node end the walk quietly.
            if (node == null)
                return;

            if (!(node is YamlMappingNode currentNode))
                return;

            foreach (var child in currentNode.Children)
            {
                if (!(child.Key is YamlScalarNode childNode)) 
                    continue;

                key.Add(childNode.Value);
                switch (child.Value)
                {
                    case YamlScalarNode valueNode:
                    {
                        string value = null;
                        if (!string.IsNullOrEmpty(valueNode.Value))
                            value = valueNode.Value;

                        // Missing or empty scalar values are stored as null under the dotted key.
                        commonConfigDictionary[string.Join(".", key.ToArray())] = value;
                        break;
                    }
                    case YamlMappingNode mappingNode:
                        AddSubCollection(mappingNode, key, commonConfigDictionary);
                        break;
                }

                // Pops the key pushed above so siblings start from their parent's path.
                if (key.Count > 0)
                    key.RemoveAt(key.Count - 1);
            }
        }
    }
}
