using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace LanlaTra.Product.Shared.BodyParsing
{
    public class PropAndFieldInfoCache : IPropAndFieldInfoCache
    {
        private readonly ConcurrentDictionary<Type, PropAndFieldInfo> _cache = new ConcurrentDictionary<Type, PropAndFieldInfo>();

        public PropAndFieldInfo GetPropAndFieldInfoForType(Type type)
        {
            // Types from emitted (dynamic) assemblies are rebuilt on every call and never cached,
            // so the dictionary does not keep them alive.
            if (_cache == null || type.Assembly.ManifestModule is System.Reflection.Emit.ModuleBuilder)
            {
                return BuildPropAndFieldInfoForType(type);
            }
            else
            {
                // GetOrAdd may run the builder more than once under contention; only one result is
                // stored and returned to all callers.
                return _cache.GetOrAdd(type, t => BuildPropAndFieldInfoForType(type));
            }
        }

        protected PropAndFieldInfo BuildPropAndFieldInfoForType(Type type)
        {
            List<TelrarioPropInfo> properties = new List<TelrarioPropInfo>();
            const BindingFlags FieldBindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // The binding flags exclude static members, so only per-instance state is gathered,
            // public and non-public alike.
            const BindingFlags PropertyBindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetProperty;

            var typeProperties = type.GetProperties(PropertyBindingFlags);

            for (int i = 0; i < typeProperties.Length; i++)
            {
                var p = typeProperties[i];

                // Filter out any props that we cannot read or will cause large hierarchies of props to get moved to the trace.
                // Members declared as object are kept; their values are walked by runtime type.
                if (p.CanRead && (p.PropertyType == typeof(object) || TypeReflection.ShouldTypeBeAnalyzed(p.PropertyType)))
                {
                    properties.Add(new TelrarioPropInfo(p));
                }
            }

            var allTypeFields = type.GetFields(FieldBindingFlags);

            // With no fields at all, the null passed here turns into an empty list in the
            // constructor instead of an allocated one.
            if(allTypeFields.Length == 0)
            {
                return new PropAndFieldInfo(properties, null);
            }

            List<TelrarioFieldInfo> fields = new List<TelrarioFieldInfo>();

            for (int i = 0; i < allTypeFields.Length; i++)
            {
                var f = allTypeFields[i];

                // Filter out any fields that will cause large hierarchies of props to get moved to the trace.
                if (f.FieldType == typeof(object) || TypeReflection.ShouldTypeBeAnalyzed(f.FieldType))
                {
                    fields.Add(new TelrarioFieldInfo(f));
                }
            }


            return new PropAndFieldInfo(properties, fields);
        }
    }
}
