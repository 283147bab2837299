/*
 * Judges a JavaScriptSerializer instance as unsafe when its non-public TypeResolver property holds
 * a SimpleTypeResolver. The reflection needed to read that property is built once per runtime type
 * and cached in a concurrent dictionary.
 */
using System;
using System.Reflection;
using DalteNo;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;
using DalteNo.Logs;

namespace LanlaTraNetFramework.Sensors.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    public class JavaScriptSerializerValidator : SimpleUntrustedDeserializationValidator
    {
        private readonly IConcurrentDictionary<Type, Typ> _javascriptTypeSafeMap;
        private const string TypeResolver = "TypeResolver";
        private const string SimpleTypeResolverName = "System.Web.Script.Serialization.SimpleTypeResolver";
        private const string JavascriptNamespace = "System.Web.Script.Serialization.JavaScriptSerializer";

        public JavaScriptSerializerValidator(IDataStructureFactory dataStructureFactory)
        {
            _javascriptTypeSafeMap = dataStructureFactory.BuildConcurrentDictionary<Type, Typ>();
        }

        public override bool CanValidate(Type thisObjectType)
        {
            // An exact FullName comparison, so unlike the IsAssignableFrom checks elsewhere,
            // subclasses are not matched.
            return thisObjectType.FullName == JavascriptNamespace;
        }

        public override bool IsSafe(object thisObject)
        {
            // GetOrAdd builds a Typ only the first time a runtime type is seen; later calls reuse
            // its cached getter.
            return _javascriptTypeSafeMap.GetOrAdd(thisObject.GetType(), t => new Typ(t)).CheckSafe(thisObject);
        }

        /// <summary>
        /// Reports whether a Typ has already been cached for the given type.
        /// </summary>
        public bool IsTypeCached(Type type)
        {
            return _javascriptTypeSafeMap.ContainsKey(type);
        }

        private class Typ
        {
            private readonly Func<object, object> _getter;

            public Typ(Type javascriptSerializerType)
            {
                // Looks up the non-public instance TypeResolver property and takes its getter,
                // including non-public getters.
                var typeResolverField = javascriptSerializerType.GetProperty(TypeResolver, BindingFlags.Instance | BindingFlags.NonPublic)?.GetGetMethod(true);
                if (!(typeResolverField is null))
                {
                    // The getter takes no arguments, hence the empty argument array.
                    _getter = j => typeResolverField.Invoke(j, new object[0]);
                }
                else
                {
                    Logging.LogWarning(
                        $"JavaScriptSerializer of type '{javascriptSerializerType.FullName}' has no property '{TypeResolver}'. This may introduce false positives.");
                }
            }

            public bool CheckSafe(object javascriptInstance)
            {
                // Without the property the serializer is reported unsafe, which is the
                // false-positive risk the warning mentions.
                if (_getter is null)
                {
                    return false;
                }

                var property = _getter(javascriptInstance);
                var typeName = property?.GetType().FullName;

                // Only a resolver whose type name is exactly SimpleTypeResolverName counts as
                // unsafe; a null resolver yields a null name and is reported safe, as is any other
                // resolver type.
                return typeName != SimpleTypeResolverName;
            }
        }
    }
}
