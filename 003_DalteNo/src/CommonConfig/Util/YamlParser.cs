/*
 * Flattens YAML mappings into a dictionary that maps dotted key paths to scalar strings, so "a:
 * {b: {c: x}}" becomes "a.b.c" = "x". Parse errors are logged, and whatever was collected up to
 * that point is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using YamlDotNet.RepresentationModel;
using DalteNo.Utilities;
using DalteNo.Logs;

namespace DalteNo.CommonConfig.Util
{
	public static class YamlParser
	{
		public static Dictionary<string, string> ParseCommonConfigIntoDictionary(Stream stream)
		{
			var output = new Dictionary<string, string>();

			try
			{
				var yaml = new YamlStream();
				yaml.Load(new StreamReader(stream));

				// Currently there's only one yaml document to parse.. but might be multiple
				int documentCount = yaml.Documents.Count;
				for (int i = 0; i < documentCount; i++)
				{
					if (!(yaml.Documents[0].RootNode is YamlMappingNode rootNode))
						continue;

					TraverseNodes(rootNode, new List<string>(), output);
				}
			}
			catch (Exception ex)
			{
				Logging.LogError("Error parsing YAML stream: {0}", ex);
			}
			return output;
		}

		/// <summary>
		/// key is a shared path stack. Each child pushes its name and pops it afterwards, so its
		/// siblings start again from the parent's path. Non-scalar keys, empty scalars and
		/// sequences are skipped. A later identical dotted path overwrites the earlier value.
		/// </summary>
		private static void TraverseNodes(YamlNode node, List<string> key, Dictionary<string, string> output)
		{
			if (node == null)
				return;

			if (!(node is YamlMappingNode mapping))
				return;

			foreach (KeyValuePair<YamlNode, YamlNode> child in mapping.Children)
			{
				if (!(child.Key is YamlScalarNode mappingKey))
					continue;

				key.Add(mappingKey.Value);

				if (child.Value is YamlScalarNode scalar && !string.IsNullOrEmpty(scalar.Value))    // Value node, terminal: save
				{
					output[string.Join(".", key.ToArray())] = scalar.Value;
				}
				else if (child.Value is YamlMappingNode mappingValue) // Key node, continue traversal
				{
					TraverseNodes(mappingValue, key, output);
				}

				if (key.Count > 0)
					key.RemoveAt(key.Count - 1); // Remove key on the way out of the current recursion level
			}
		}
	}
}
