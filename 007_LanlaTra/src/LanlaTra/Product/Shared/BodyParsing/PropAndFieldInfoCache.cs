/*
 * Collects the readable properties and the fields of a type, instance members only, public and
 * non-public, whose declared type is object or passes TypeReflection.ShouldTypeBeAnalyzed. The
 * result is cached per Type in a concurrent dictionary. Types whose manifest module is a
 * ModuleBuilder, that is types from dynamic assemblies, bypass the cache and are rebuilt on every
 * call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace LanlaTra.Product.Shared.BodyParsing
{
    public class PropAndFieldInfo
    {
        public PropAndFieldInfo(List<TelrarioPropInfo> properties, List<TelrarioFieldInfo> fields)
        {
            // Null lists become empty ones so consumers can iterate without null checks.
            // BuildPropAndFieldInfoForType relies on this when a type has no fields.
            AllProperties = properties ?? new List<TelrarioPropInfo>();
            AllFields = fields ?? new List<TelrarioFieldInfo>();
        }

        public List<TelrarioPropInfo> AllProperties { get; }

        public List<TelrarioFieldInfo> AllFields { get; }
    }

    public class PropAndFieldInfoCache : IPropAndFieldInfoCache
    {
        private readonly ConcurrentDictionary<Type, PropAndFieldInfo> _cache =
            new ConcurrentDictionary<Type, PropAndFieldInfo>();

        private const BindingFlags FieldBindingFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        private const BindingFlags PropertyBindingFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.GetProperty;

        /// <inheritdoc/>
        public PropAndFieldInfo GetPropAndFieldInfoForType(Type type)
        {
            // Under contention GetOrAdd may run the builder more than once for the same type, but
            // only one result is stored and handed to all callers.
            return _cache == null || type.Assembly.ManifestModule is System.Reflection.Emit.ModuleBuilder ?
                BuildPropAndFieldInfoForType(type) :
                _cache.GetOrAdd(type, t => BuildPropAndFieldInfoForType(type));
        }

        /// <summary>
        /// BuildPropAndFieldInfoForType "inflates" a given Type to collect all of its property info
        /// and field info at once.
        /// </summary>
        /// <param name="type">Type to build PropAndFieldInfo for.</param>
        /// <returns>PropAndFieldInfo for the given Type.</returns>
        protected PropAndFieldInfo BuildPropAndFieldInfoForType(Type type)
        {
            var properties = new List<TelrarioPropInfo>();

            var propInfos = type.GetProperties(PropertyBindingFlags);
            for (int i = 0; i < propInfos.Length; i++)
            {
                var propInfo = propInfos[i];
                if (!propInfo.CanRead)
                {
                    continue;
                }

                // A property declared as object is kept without consulting ShouldTypeBeAnalyzed;
                // any other type must pass that check.
                if (propInfo.PropertyType != typeof(object) && !TypeReflection.ShouldTypeBeAnalyzed(propInfo.PropertyType))
                {
                    continue;
                }

                properties.Add(new TelrarioPropInfo(propInfo));
            }

            // Static fields are excluded because the flags name only Instance.
            var fieldInfos = type.GetFields(FieldBindingFlags);
            if (fieldInfos.Length == 0)
            {
                return new PropAndFieldInfo(properties, null);
            }

            var fields = new List<TelrarioFieldInfo>();

            for (int i = 0; i < fieldInfos.Length; i++)
            {
                var fieldInfo = fieldInfos[i];
                // Fields need no readability check and use the same object-or-analyzed filter as
                // properties.
                if (fieldInfo.FieldType != typeof(object) && !TypeReflection.ShouldTypeBeAnalyzed(fieldInfo.FieldType))
                {
                    continue;
                }
                fields.Add(new TelrarioFieldInfo(fieldInfo));
            }

            return new PropAndFieldInfo(properties, fields);
        }
    }
}
