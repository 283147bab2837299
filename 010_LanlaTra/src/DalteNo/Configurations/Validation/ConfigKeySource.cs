/*
 * Builds the table of known configuration keys once per instance by reflecting over the telrario
 * type and every public nested type beneath it, and caches the parent node names from
 * KeyGenerator. Both getters return these same cached collections rather than copies, so every
 * caller shares them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalteNo.Configurations.Internals;

namespace DalteNo.Configurations.Validation
{
    public class ConfigKeySource : IConfigKeySource
    {
        private readonly List<string> _parentNodes;
        private readonly Dictionary<string, ConfigKeyAttribute> _keys = new Dictionary<string, ConfigKeyAttribute>();

        public ConfigKeySource()
        {
            AddConfigKeysForType(_keys, typeof(telrario));
            var generator = new KeyGenerator();
            _parentNodes = generator.ParentNodes().ToList();
        }

        public Dictionary<string, ConfigKeyAttribute> GetKeys()
        {
            return _keys;
        }

        public List<string> GetParentNodeNames()
        {
            return _parentNodes;
        }

        /// <summary>
        /// Only fields marked directly with ConfigKeyAttribute whose static value is a string
        /// become entries, keyed by that string. Two such fields with equal values make Add throw,
        /// which fails construction.
        /// </summary>
        private void AddConfigKeysForType(Dictionary<string, ConfigKeyAttribute> keys, System.Type type)
        {
            foreach (FieldInfo field in type.GetFields().Where(field => field.IsDefined(typeof(ConfigKeyAttribute), false)))
            {
                var key = ((ConfigKeyAttribute[])field.GetCustomAttributes(typeof(ConfigKeyAttribute), false))[0];
                if (field.GetValue(null) is string value)
                {
                    keys.Add(value, key);
                }
            }

            foreach(System.Type nestedType in type.GetNestedTypes())
            {
                AddConfigKeysForType(keys, nestedType);
            }
        }
    }
}
