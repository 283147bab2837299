/*
 * Collects, once at construction, the string values of every public constant declared on or
 * inherited by each type marked with ConfigurationKeysDefinitionAttribute in that attribute's
 * assembly. Generate returns the same cached list on every call.
 */
using DalteNo.Configurations.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DalteNo.Configurations
{
	public class KeyGenerator
	{
		private readonly List<string> _keys;

		public KeyGenerator()
		{
			var allTypesWithAttribute = typeof(ConfigurationKeysDefinitionAttribute).Assembly
				.GetTypes()
				.Select(type => new { type, attribute = type.GetCustomAttributes(false).OfType<ConfigurationKeysDefinitionAttribute>().FirstOrDefault() })
				.SelectMany(o => GetFields(o.type), (o, f) => new { o.type, o.attribute, f })
				.Select(o => new { o, isConfigKey = o.attribute != null })
				.Where(o => o.isConfigKey)
				.Select(o => (string)o.o.f.GetRawConstantValue());

			_keys = allTypesWithAttribute.ToList();
		}

		public IEnumerable<string> Generate()
		{
			return _keys;
		}

		private IEnumerable<FieldInfo> GetFields(Type t)
		{
			return t.GetFields(BindingFlags.Public | BindingFlags.FlattenHierarchy | BindingFlags.Static)
				.Where(f => f.IsLiteral && !f.IsInitOnly);
		}
	}
}
