/*
 * Decides whether a JavaScriptSerializer instance deserializes safely by looking at its non-public
 * TypeResolver. The result is false when the property cannot be found. It is true when the
 * resolver is null or is any type other than SimpleTypeResolver. A reflection accessor is built
 * once per runtime type and cached in a ConcurrentDictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using DalteNo.Logs;
using LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;
using NLog;

namespace LanlaTraNetFramework.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    public class JavaScriptSerializerValidator : SimpleUntrustedDeserializationValidator
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(JavaScriptSerializerValidator));
        /// <summary>
        /// Keyed by the instance's runtime type, so reflection runs once per type. IsTypeCached
        /// reports whether that has happened.
        /// </summary>
        private readonly ConcurrentDictionary<Type, JavaScriptSerializerAccessor> _reflectionCache = new ConcurrentDictionary<Type, JavaScriptSerializerAccessor>();

        public override bool CanValidate(Type thisObjectType)
        {
            return thisObjectType.FullName == "System.Web.Script.Serialization.JavaScriptSerializer";
        }

        public override bool IsSafe(object thisObject)
        {
            // GetOrAdd may run the factory more than once under concurrent calls, but only one
            // accessor is stored per type.
            return _reflectionCache.GetOrAdd(thisObject.GetType(), 
                type => new JavaScriptSerializerAccessor(type)).IsUsingSafeTypeResolver(thisObject);
        }

        public bool IsTypeCached(Type type)
        {
            return _reflectionCache.ContainsKey(type);
        }

        private class JavaScriptSerializerAccessor
        {
            private readonly Func<object, object> _resolverAccessor;

            public JavaScriptSerializerAccessor(Type type)
            {
                var resolverPropertyMethod = type.GetProperty("TypeResolver", 
                    BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.GetGetMethod(true);

                if (resolverPropertyMethod != null)
                {
                    // The getter is captured once and invoked with no arguments for each object
                    // checked.
                    _resolverAccessor = obj => resolverPropertyMethod.Invoke(obj, Array.Empty<object>());
                    return;
                }

                Logger.Warn(
                    $"JavaScriptSerializer of type '{type.FullName}' has no property 'TypeResolver'. This may introduce false positives.");
            }

            public bool IsUsingSafeTypeResolver(object target)
            {
                // With no TypeResolver property found, every instance of this type is reported
                // unsafe.
                if (_resolverAccessor == null)
                {
                    return false;
                }

                var resolver = _resolverAccessor(target);
                // A null resolver gives null here, which differs from the name, so a serializer
                // without a resolver counts as safe.
                var safe = resolver?.GetType().FullName != "System.Web.Script.Serialization.SimpleTypeResolver";
                return safe;
            }
        }
    }
}
