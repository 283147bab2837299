using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalteNo.Configurations.Utilities;

namespace DalteNo.Configurations.Internals
{
    /// <summary>
    /// Builds the set of known setting keys by reflecting over every public constant string in the
    /// telrario type and all its nested types, at any depth.
    /// </summary>
    public class KeyGenerator
    {
        private readonly IReadOnlyDictionary<string, KeyMetadata> _keys;
        private readonly IReadOnlyCollection<string> _parentNodes;

        public KeyGenerator()
        {
            // ToDictionary throws if two constants carry the same key string, so each key must be
            // declared once across the whole nested tree.
            _keys = RecurseNestedTypes(typeof(telrario))
                .SelectMany(type => GetConstants(type),
                            (type, constant) => GetKeyData(constant))
                .ToDictionary(i => SafeStringIntern.Intern(i.Name), i => i);

            // Extract the parent nodes of every key. In this case config.assess from
            // config.assess.enable. This merely represents nodes in a JSON hierarchy,
            // it doesn't indicate whether or not it contains a value.
            var parentNodes = new HashSet<string>();
            foreach (var key in _keys)
            {
                var parts = key.Key.Split('.');
                // A key without a dot sits at the root and has no parent node.
                if (parts.Length < 2)
                {
                    continue;
                }

                // Every ancestor is added, so "a.b.c" yields both "a.b" and "a".
                for (var i = 1; i < parts.Length; i++)
                {
                    parentNodes.Add(String.Join(".", parts.Take(i)));
                }
            }

            _parentNodes = parentNodes;
        }

        public IEnumerable<string> Keys()
        {
            return _keys.Keys;
        }

        public IEnumerable<string> ParentNodes()
        {
            return _parentNodes;
        }

        /// <summary>
        /// Unknown keys report false rather than throwing.
        /// </summary>
        public bool IsSensitive(string key)
        {
            return _keys.TryGetValue(key, out var keyMetadata) && keyMetadata.IsSensitive;
        }

        public bool IsSecret(string key)
        {
            return _keys.TryGetValue(key, out var keyMetadata) && keyMetadata.IsSecret;
        }

        private static IEnumerable<Type> RecurseNestedTypes(Type rootType)
        {
            yield return rootType;
            foreach(var nestedType in rootType.GetNestedTypes())
            {
                foreach(var type in RecurseNestedTypes(nestedType))
                {
                    yield return type;
                }
            }
        }

        private static IEnumerable<FieldInfo> GetConstants(Type type)
        {
            var fieldInfos = type.GetFields(BindingFlags.Public |
                                            BindingFlags.Static |
                                            BindingFlags.FlattenHierarchy);

            // IsLiteral without IsInitOnly selects const fields only; static readonly fields are
            // skipped.
            return fieldInfos.Where(x => x.IsLiteral == true && x.IsInitOnly == false);
        }

        private static KeyMetadata GetKeyData(FieldInfo fieldInfo)
        {
            var attribs = (ConfigKeyAttribute[])fieldInfo.GetCustomAttributes(typeof(ConfigKeyAttribute),
                                                                              false);

            // Fields without ConfigKeyAttribute are treated as neither sensitive nor secret.
            if (attribs?.Length > 0)
            {
                // The cast assumes every constant in the tree is a string; any other const type
                // throws InvalidCastException.
                return new KeyMetadata((string)fieldInfo.GetRawConstantValue(),
                                       attribs[0].IsSensitive,
                                       attribs[0].IsSecret);
            }

            return new KeyMetadata((string)fieldInfo.GetRawConstantValue(), false, false);
        }
    }
}
