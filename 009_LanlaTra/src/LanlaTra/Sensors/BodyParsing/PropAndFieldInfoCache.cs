/*
 * Builds and caches the list of reflected instance properties and fields per object-graph path and
 * type, keeping only members whose type TypeReflection.ShouldTypeBeAnalyzed accepts. The cache
 * exists only after Initialize has run. Before that, and for types from dynamic assemblies, each
 * request reflects afresh.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace LanlaTra.Sensors.BodyParsing
{
    /// <summary>
    /// Either list stays null, not empty, when no member of that kind passes the filter, so readers
    /// must check for null.
    /// </summary>
    public class PropAndFieldInfo
    {
        public List<TelrarioPropInfo> Properties { get; set; }
        public List<TelrarioFieldInfo> Fields { get; set; }
    }

    public static class PropAndFieldInfoCache
    {
        private static BindingFlags bindingFlags =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Adds GetProperty to the shared flags, so properties, both public and non-public, of the
        /// instance are listed.
        /// </summary>
        private static BindingFlags s_propertyBindingFlags = PropAndFieldInfoCache.bindingFlags | BindingFlags.GetProperty;

        private static ConcurrentDictionary<Tuple<string, Type>, PropAndFieldInfo> propAndFieldInfoCache;

        public static void Initialize()
        {
            // Creates the dictionary only once; calls made before this never cache anything.
            if (propAndFieldInfoCache == null)
            {
                propAndFieldInfoCache = new ConcurrentDictionary<Tuple<string, Type>, PropAndFieldInfo>();
            }
        }

        public static PropAndFieldInfo GetPropAndFieldInfoForType(string objectGraphPath, Type type)
        {
            // Types whose manifest module is a ModuleBuilder come from a dynamic assembly and are
            // never stored, so the dictionary keeps no reference to them.
            if (propAndFieldInfoCache == null || type.Assembly.ManifestModule is ModuleBuilder)
            {
                return GetPropAndFieldInfo(objectGraphPath, type);
            }

            // The cache key is the path together with the type, so each path keeps its own infos.
            // Under a race the factory may run more than once.
            return propAndFieldInfoCache.GetOrAdd(Tuple.Create(objectGraphPath, type), k => GetPropAndFieldInfo(objectGraphPath, type));
        }
        
        private static PropAndFieldInfo GetPropAndFieldInfo(string objectGraphPath, Type type)
        {
            PropAndFieldInfo propAndFieldInfo = new PropAndFieldInfo();

            var properties = type.GetProperties(s_propertyBindingFlags);
            if (properties != null && properties.Length > 0)
            {
                List<TelrarioPropInfo> telrarioProps = new List<TelrarioPropInfo>();
                for (int index = 0; index < properties.Length; ++index)
                {
                    PropertyInfo property = properties[index];
                    if (TypeReflection.ShouldTypeBeAnalyzed(property.PropertyType))
                    {
                        // Each wrapper is given the path and the declaring type's name along with
                        // the member, which is why infos are cached per path.
                        TelrarioPropInfo telrarioPropInfo = new TelrarioPropInfo(objectGraphPath, type.Name, property);
                        telrarioProps.Add(telrarioPropInfo);
                    }
                }

                if (telrarioProps.Count > 0)
                {
                    propAndFieldInfo.Properties = telrarioProps;
                }
            }

            var fields = type.GetFields(bindingFlags);
            if (fields != null && fields.Length > 0)
            {
                List<TelrarioFieldInfo> telrarioFields = new List<TelrarioFieldInfo>();
                for (int index = 0; index < fields.Length; ++index)
                {
                    FieldInfo field = fields[index];
                    if (TypeReflection.ShouldTypeBeAnalyzed(field.FieldType))
                    {
                        // Auto-property backing fields are skipped; the property itself has the
                        // same type and so already passes the same filter above.
                        if (!field.Name.Contains("k__BackingField"))
                        {
                            TelrarioFieldInfo telrarioFieldInfo = new TelrarioFieldInfo(objectGraphPath, type.Name, field);
                            telrarioFields.Add(telrarioFieldInfo);
                        }
                    }
                }

                if (telrarioFields.Count > 0)
                {
                    propAndFieldInfo.Fields = telrarioFields;
                }
            }

            return propAndFieldInfo;
        }
    }
}
