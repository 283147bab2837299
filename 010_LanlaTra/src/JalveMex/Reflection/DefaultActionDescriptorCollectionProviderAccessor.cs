/*
 * Reads the private action descriptor collection cached by the MVC default provider, through a
 * getter bound by reflection in the constructor. Collection returns null when the getter could not
 * be bound, and IsFullyBound reports whether both the instance and the getter are present.
 */
using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;
using Microsoft.AspNetCore.Mvc.Infrastructure;

namespace JalveMex.Reflection
{
    public class DefaultActionDescriptorCollectionProviderAccessor : IObjectAccessor
    {
        public bool IsFullyBound
        {
            get
            {
                return Instance != null &&
                       _collectionField != null;
            }
        }

        /// <summary>
        /// Instance can be reassigned, but the parameterless getter was bound to the object passed
        /// to the constructor and keeps reading that object.
        /// </summary>
        public object Instance { get; set; }

        public ActionDescriptorCollection Collection
        {
            get
            {
                if (_collectionField == null)
                {
                    return null;
                }
                return _collectionField();
            }
        }

        public DefaultActionDescriptorCollectionProviderAccessor(object instance)
        {
            Instance = instance;
            _collectionField = LanlaTra.Utilities.Reflection.Reflect.OnInstance(Instance, "Microsoft.AspNetCore.Mvc.Infrastructure.DefaultActionDescriptorCollectionProvider")
                                       .ForField("_collection", BindingFlags.Instance | BindingFlags.NonPublic)
                                       .BuildGetValueDelegate<ActionDescriptorCollection>();
        }

        private readonly Func<ActionDescriptorCollection> _collectionField;
    }
}
