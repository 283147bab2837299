/*
 * Applies a customHeaders element over an optional starting set of headers and returns the
 * resulting name-to-value map. The starting entries are copied into a new dictionary.
 */
using System.Collections.Generic;
using System.Xml;

namespace LanlaTra.AspNet.Assess.FileAnalysis.ServerConfig
{
	public class CustomerHeaderParser
	{
		public Dictionary<string, string> Parse(XmlNode headersNode, Dictionary<string, string> existingHeaders = null)
		{
			var knownHeaders = new Dictionary<string, string>();
			if (existingHeaders != null)
			{
				foreach (var header in existingHeaders)
				{
					knownHeaders.Add(header.Key, header.Value);
				}
			}
			if (headersNode == null)
			{
				return knownHeaders;
			}
			foreach (var element in headersNode.ChildNodes)
			{
				var node = element as XmlElement;
				if (node == null)
				{
					continue;
				}
				// Elements take effect in document order: clear empties everything so far, add
				// sets or overwrites a name, and remove drops one; other element names are
				// ignored.
				switch (node.Name.ToLowerInvariant())
				{
					case "clear":
						knownHeaders.Clear();
						break;
					case "add":
					{
						if (!node.HasAttributes)
						{
							continue;
						}

						var key = node.GetAttribute("name");
						var value = node.GetAttribute("value");
						// An add with a blank name or a blank value is skipped, so it neither sets
						// nor overwrites a header.
						if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
						{
							continue;
						}

						knownHeaders[key] = value;
						break;
					}
					case "remove":
					{
						if (!node.HasAttributes)
						{
							continue;
						}

						var key = node.GetAttribute("name");
						if (!string.IsNullOrWhiteSpace(key))
						{
							knownHeaders.Remove(key);
						}

						break;
					}
				}
			}

			return knownHeaders;
		}
	}
}
