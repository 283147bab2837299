using DalteNo;
using DalteNo.Logs;
using LanlaTra.Sensors.DataFlow.Trigger.UntrustedDeserialization.Validators;
using System;
using System.Reflection;
using System.Web.Script.Serialization;

namespace LanlaTraNetFramework.Sensors.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    /// <summary>
    /// Validation strategy for <see cref="JavaScriptSerializer"/>.
    /// </summary>
    public class JavaScriptSerializerValidator : SimpleUntrustedDeserializationValidator
    {
        // Cache whether or not the specified deserializer is safe with respect to the underlying type
        private readonly IConcurrentDictionary<Type, TypeResolverChecker> _javaScriptDeserializerAssessmentCache;

        /// <summary>
        /// Creates an instance of <see cref="JavaScriptSerializerValidator"/>.
        /// </summary>
        public JavaScriptSerializerValidator(IDataStructureFactory dataStructureFactory)
        {
            _javaScriptDeserializerAssessmentCache = dataStructureFactory.BuildConcurrentDictionary<Type, TypeResolverChecker>();
        }

        /// <summary>
        /// Returns true if the validator can validate the given type, false otherwise.
        /// </summary>
        /// <param name="thisObjectType">The type to check.</param>
        /// <returns>True if this class can validate <see cref="JavaScriptSerializer"/>.</returns>
        public override bool CanValidate(Type thisObjectType)
        {
            // Matched by exact full name, so unlike the other validators, derived serializer types
            // are not validated here.
            return thisObjectType.FullName == "System.Web.Script.Serialization.JavaScriptSerializer";
        }

        /// <summary>
        /// Returns true if the deserization of data using the given <see cref="JavaScriptSerializer"/> is safe, false otherwise.
        /// <para>
        /// False is determined in two ways:
        /// 1) If the TypeResolver is a <see cref="SimpleTypeResolver"/>.
        /// 2) If the TypeResolver property cannot be found on the serializer type.
        /// </para>
        /// </summary>
        /// <param name="thisObject">The <see cref="JavaScriptSerializer"/>.</param>
        /// <returns>True if the deserialization of data is safe, false otherwise.</returns>
        public override bool IsSafe(object thisObject)
        {
            // One checker is cached per runtime type, so the reflection lookup runs once per type
            // and later calls reuse the getter.
            return _javaScriptDeserializerAssessmentCache
                .GetOrAdd(thisObject.GetType(), type => new TypeResolverChecker(type))
                .IsTypeResolverSafe(thisObject);
        }

        /// <summary>
        /// Returns true if a checker for the given type has been cached, false otherwise.
        /// </summary>
        /// <param name="type">The type to check.</param>
        /// <returns>True if the type is cached.</returns>
        public bool IsTypeCached(Type type)
        {
            return _javaScriptDeserializerAssessmentCache.ContainsKey(type);
        }

        /// <summary>
        /// Preforms basic reflection operations for the provided <see cref="Type"/> and decides
        /// if the type that holds the <see cref="TypeResolver"/> property is a <see cref="SimpleTypeResolver"/>.
        /// </summary>
        private class TypeResolverChecker
        {
            private readonly Func<object, object> _getResolverFunction;

            public TypeResolverChecker(Type type)
            {
                // TypeResolver is read through reflection as a non-public instance property; if it
                // is missing the checker is left without a getter.
                var prop = type.GetProperty("TypeResolver", BindingFlags.NonPublic | BindingFlags.Instance);
                var getSetter = prop?.GetGetMethod(true);

                if (getSetter != null)
                {
                    // Invoking the getter through reflection on each call leaves the cached
                    // checker holding no instance state.
                    _getResolverFunction = instance => getSetter.Invoke(instance, new object[0]);
                    return;
                }

                Logging.LogWarning($"JavaScriptSerializer of type '{type.FullName}' has no property 'TypeResolver'. "
                + $"This may introduce false positives.");
            }

            public bool IsTypeResolverSafe(object instance)
            {
                // With no getter, every instance of this type is judged unsafe, which is the false
                // positive the constructor warns of.
                if (_getResolverFunction == null)
                    return false;

                var resolver = _getResolverFunction(instance);
                var resolverName = resolver?.GetType().FullName;
                // A null resolver gives a null name and so counts as safe; only
                // SimpleTypeResolver, matched by exact name, counts as unsafe.
                return resolverName != "System.Web.Script.Serialization.SimpleTypeResolver";
            }
        }
    }
}
