/*
 * Judges whether a JavaScriptSerializer is safe to deserialize with by reading its non-public
 * TypeResolver property through reflection. CanValidate gates on the exact type name. IsSafe then
 * reuses a per-type accessor from a concurrent cache, so the property lookup runs once per runtime
 * type. The serializer counts as unsafe when the resolver is SimpleTypeResolver or when the
 * property cannot be found. A null resolver counts as safe.
 */
using DalteNo.Logs;
using LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace LanlaTraNetFramework.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    /// <summary>
    /// Checks if safe to deserialize with JavaScript Serializer
    /// </summary>
    public class JavaScriptSerializerValidator : SimpleUntrustedDeserializationValidator
    {
        public override bool CanValidate(Type thisObjectType)
        {
            // A derived serializer type has a different FullName and so is not matched here.
            return thisObjectType.FullName == "System.Web.Script.Serialization.JavaScriptSerializer";
        }

        public override bool IsSafe(object thisObject)
        {
            // The cache key is the object's runtime type. Under concurrent first use, GetOrAdd may
            // run the factory more than once, but only one accessor is stored.
            return _reflectionCache.GetOrAdd(thisObject.GetType(), 
                type => new JavaScriptSerializerAccessor(type)).IsUsingSafeTypeResolver(thisObject);
        }

        private readonly ConcurrentDictionary<Type, JavaScriptSerializerAccessor>
            _reflectionCache = new ConcurrentDictionary<Type, JavaScriptSerializerAccessor>();

        /// <summary>
        /// Used primarily for testing
        /// </summary>
        public bool IsTypeCached(Type type)
        {
            return _reflectionCache.ContainsKey(type);
        }

        /// <summary>
        /// Static logger shared by all instances. The accessor constructor writes to it when the
        /// property is missing.
        /// </summary>
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("JavaScriptSerializerValidator");

        /// <summary>
        /// Caches the property get implpementation using a lambda
        /// </summary>
        private class JavaScriptSerializerAccessor
        {
            /// <summary>
            /// Reads the non-public TypeResolver property of the serializer.
            /// The serializer is considered unsafe when it was configured
            /// with a SimpleTypeResolver.
            /// </summary>
            private readonly Func<object, object> _resolverAccessor;
            public JavaScriptSerializerAccessor(Type type)
            {
                // Without BindingFlags.Public, a public TypeResolver property would not be found.
                PropertyInfo resolverProperty = type.GetProperty("TypeResolver", BindingFlags.NonPublic | BindingFlags.Instance);

                // Passing true allows a non-public getter. The result is null when the property or
                // its getter is absent.
                MethodInfo resolverPropertyMethod = resolverProperty?.GetGetMethod(true);
                if (resolverPropertyMethod != null)
                {
                    _resolverAccessor = (obj) => resolverPropertyMethod.Invoke(obj, new object[] { });
                }
                else
                {
                    // The accessor is cached, so this warning is normally logged once per type.
                    Logger.Warn($"JavaScriptSerializer of type '{type.FullName}' has no property 'TypeResolver'. This may introduce false positives.");
                }
            }

            public bool IsUsingSafeTypeResolver(object target)
            {
                //if the property doesn't exist
                if (_resolverAccessor == null)
                {
                    return false;
                }

                object resolver = _resolverAccessor(target);
                // A null resolver yields a null name, which differs from the compared string, so
                // the result is safe.
                string resolverName = resolver?.GetType().FullName;

                return resolverName != "System.Web.Script.Serialization.SimpleTypeResolver";
            }
        }
    }
}
