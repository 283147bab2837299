using DalteNo.Configurations.Internals;
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using DalteNo.CommonConfig;

namespace DalteNo.Configurations.Validation
{
	/// <summary>
	/// This class retrieves all the keys in the TelrarioConfigKeyNames class by recursively
	/// retrieving all the fields of that class and its nested types.
	/// </summary>
	public class ConfigKeySource : IConfigKeySource
	{
		private readonly List<string> _parentNodes;

		private readonly Dictionary<string, ConfigKeyAttribute> _keys = new Dictionary<string, ConfigKeyAttribute>();

		public ConfigKeySource()
		{
			// Keys come from the fields carrying ConfigKeyAttribute on the telrario type and all
			// its nested types. A repeated key name makes Dictionary.Add throw, so construction
			// fails on duplicates.
			AddConfigKeysForType(_keys, typeof(telrario));
			var keyGenerator = new KeyGenerator();
			_parentNodes = keyGenerator.ParentNodes().ToList();
		}

		private void AddConfigKeysForType(Dictionary<string, ConfigKeyAttribute> keys, Type type)
		{
			/*
			 * Add all valid config keys for the given field.
			 */
			foreach (FieldInfo field in type.GetFields().Where(field => field.IsDefined(typeof (ConfigKeyAttribute), false)))
			{
				ConfigKeyAttribute configKeyAttribute = ((ConfigKeyAttribute[]) field.GetCustomAttributes(typeof (ConfigKeyAttribute), false))[0];

				// GetValue(null) reads a static field; fields whose value is not a string are
				// skipped.
				string keyName = field.GetValue(null) as string;

				if (keyName != null)
				{
					keys.Add(keyName, configKeyAttribute);
				}
			}


			/*
			 * Recursively find additional keys contained within nested types.
			 */
			Type[] nestedTypes = type.GetNestedTypes();

			for (int i = 0; i < nestedTypes.Length; i++)
			{
				Type nested = nestedTypes[i];

				AddConfigKeysForType(keys, nested);
			}
		}

		public Dictionary<string, ConfigKeyAttribute> GetKeys()
		{
			// The dictionary itself is handed out, so a caller that changes it changes the keys
			// later validations see.
			return _keys;
		}

		public List<string> GetParentNodeNames()
		{
			return _parentNodes;
		}
	}
}
