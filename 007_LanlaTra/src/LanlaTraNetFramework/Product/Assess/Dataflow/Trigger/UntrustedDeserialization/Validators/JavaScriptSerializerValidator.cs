/*
 * Checks a JavaScriptSerializer, matched by full type name, through reflection: IsSafe returns
 * true unless its TypeResolver is a SimpleTypeResolver or cannot be read. Each concrete type gets
 * one JavaScriptSerializerAccessor, kept in a concurrent cache. Because of that cache, the
 * reflection lookup runs once per type, and later calls only invoke the stored getter.
 */
using DalteNo.Logs;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace LanlaTraNetFramework.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators
{
    public class JavaScriptSerializerValidator : SimpleUntrustedDeserializationValidator
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(JavaScriptSerializerValidator));

        private readonly ConcurrentDictionary<Type, JavaScriptSerializerAccessor> _reflectionCache = new ConcurrentDictionary<Type, JavaScriptSerializerAccessor>();

        private class JavaScriptSerializerAccessor
        {
            private readonly Func<object, object> _resolverAccessor;

            public JavaScriptSerializerAccessor(Type type)
            {
                // TypeResolver is a non-public instance property, so GetGetMethod(true) is needed
                // to reach its getter. If the property is missing, _resolverAccessor stays null.
                var resolverPropertyMethod = type.GetProperty("TypeResolver", BindingFlags.Instance | BindingFlags.NonPublic)?.GetGetMethod(true);

                if (resolverPropertyMethod != null)
                {
                    _resolverAccessor = obj => resolverPropertyMethod.Invoke(obj, Array.Empty<object>());
                }
                else
                {
                    Logger.Warn($"JavaScriptSerializer of type '{type.FullName}' has no property 'TypeResolver'. This may introduce false positives.");
                }
            }

            public bool IsUsingSafeTypeResolver(object target)
            {
                // Without the getter the result is false, the same as for a SimpleTypeResolver.
                if (_resolverAccessor == null)
                {
                    return false;
                }

                var resolver = _resolverAccessor.Invoke(target);
                var typeName = resolver?.GetType().FullName;

                // A null resolver yields a null name, which differs from the string, so a
                // serializer with no resolver returns true.
                return typeName != "System.Web.Script.Serialization.SimpleTypeResolver";
            }
        }

        public override bool CanValidate(Type thisObjectType)
        {
            return thisObjectType.FullName == "System.Web.Script.Serialization.JavaScriptSerializer";
        }

        public override bool IsSafe(object thisObject)
        {
            // Under concurrent first calls for a type, GetOrAdd may build more than one accessor,
            // but only one is stored and returned.
            return _reflectionCache
                .GetOrAdd(thisObject.GetType(), type => new JavaScriptSerializerAccessor(type))
                .IsUsingSafeTypeResolver(thisObject);
        }

        public bool IsTypeCached(Type type)
        {
            return _reflectionCache.ContainsKey(type);
        }
    }
}
