/*
 * Judges a JavaScriptSerializer unsafe by the runtime type of the resolver it holds. Matching is
 * by full type name. Each runtime type gets a reflection wrapper, cached in a concurrent
 * dictionary, that reads the instance's non-public TypeResolver property.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Web.Script.Serialization;
using DalteNo.Logs;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    public class JavaScriptSerializerValidator : SimpleUntrustedDeserializationValidator
    {
        private readonly ConcurrentDictionary<Type, TypeWrapper> _typeCache = new ConcurrentDictionary<Type, TypeWrapper>();

        public override bool CanValidate(Type thisObjectType)
        {
            return thisObjectType.FullName == "System.Web.Script.Serialization.JavaScriptSerializer";
        }

        public override bool IsSafe(object thisObject)
        {
            // GetOrAdd can run the factory more than once when threads race on a new type, so the
            // warning in the wrapper constructor may be logged more than once.
            return _typeCache.GetOrAdd(thisObject.GetType(), type => new TypeWrapper(type))
                .IsSafe(thisObject);
        }

        public bool IsTypeCached(Type type)
        {
            return _typeCache.ContainsKey(type);
        }

        private class TypeWrapper
        {
            /// <summary>
            /// Stays null when the property is missing, and IsSafe turns that into an unsafe
            /// verdict.
            /// </summary>
            private readonly Func<object, object> _typeResolverGetter;

            public TypeWrapper(Type type)
            {
                var typeResolverProperty = type.GetProperty("TypeResolver", BindingFlags.Instance | BindingFlags.NonPublic)?
                    .GetGetMethod(true);
                if (typeResolverProperty != null)
                {
                    _typeResolverGetter = instance => typeResolverProperty.Invoke(instance, new object[] { });
                }
                else
                {
                    Logging.LogWarning($"JavaScriptSerializer of type '{type.FullName}' has no property 'TypeResolver'. This may introduce false positives.");
                }
            }

            public bool IsSafe(object instance)
            {
                if (_typeResolverGetter == null)
                {
                    return false;
                }

                var typeResolver = _typeResolverGetter.Invoke(instance);
                var typeResolverTypeName = typeResolver?.GetType().FullName;
                // A null resolver gives a null name and so counts as safe. Only a resolver whose
                // runtime type's full name is exactly SimpleTypeResolver is unsafe.
                return typeResolverTypeName != "System.Web.Script.Serialization.SimpleTypeResolver";
            }
        }
    }
}
