using System;
using System.Collections.Concurrent;
using System.Reflection;
using DalteNo.Logs;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;

namespace LanlaTra.AspNet.Assess.DataFlow.Trigger
{
    /// <summary>
    /// Validator for <see cref="System.Web.Script.Serialization.JavaScriptSerializer"/> to verify if it's using a safe TypeResolver.
    /// </summary>
    public class JavaScriptSerializerValidator : SimpleUntrustedDeserializationValidator
    {
        public override bool CanValidate(Type thisObjectType)
        {
            // Matched by full name rather than by type, so the check works through reflection on
            // the serializer type and any same-named type.
            return thisObjectType.FullName == "System.Web.Script.Serialization.JavaScriptSerializer";
        }

        public override bool IsSafe(object thisObject)
        {
            // The reflection lookup is built once per concrete type and reused; later calls only
            // invoke the cached getter.
            return _reflectionCache
                .GetOrAdd(thisObject.GetType(), type => new JavaScriptSerializerAccessor(type))
                .IsUsingSafeTypeResolver(thisObject);
        }

        public bool IsTypeCached(Type type)
        {
            return _reflectionCache.ContainsKey(type);
        }

        /// <summary>
        /// This validator avoids using Type.Invoke too often for every serialization call,
        /// using a cache of known types to validate.
        ///
        /// Not trimming the cache because the assumption is that JavaScriptSerializer is never going to be used dynamically with a bunch of different types.
        /// </summary>
        private readonly ConcurrentDictionary<Type, JavaScriptSerializerAccessor> _reflectionCache =
            new ConcurrentDictionary<Type, JavaScriptSerializerAccessor>();

        private class JavaScriptSerializerAccessor
        {
            private readonly Func<object, object> _resolverAccessor;

            public JavaScriptSerializerAccessor(Type type)
            {
                var resolverPropertyMethod = type
                    .GetProperty("TypeResolver", BindingFlags.NonPublic | BindingFlags.Instance)
                    ?.GetGetMethod(true);

                if (resolverPropertyMethod != null)
                {
                    // The non-public getter is captured so each check costs one reflective invoke
                    // instead of a fresh property lookup.
                    _resolverAccessor = obj => resolverPropertyMethod.Invoke(obj, new object[]{});
                    return;
                }

                // Without the property the accessor stays null, and every instance of this type is
                // then reported as unsafe.
                Logging.LogWarning($"JavaScriptSerializer of type '{type.FullName}' has no property 'TypeResolver'. This may introduce false positives.");
            }

            public bool IsUsingSafeTypeResolver(object target)
            {
                if (_resolverAccessor == null)
                {
                    // Unknown shape is treated as unsafe rather than silently passing.
                    return false;
                }

                // Only SimpleTypeResolver counts as unsafe; a null resolver, or any other resolver
                // type, is treated as safe.
                return _resolverAccessor.Invoke(target)?.GetType().FullName != "System.Web.Script.Serialization.SimpleTypeResolver";
            }
        }
    }
}
