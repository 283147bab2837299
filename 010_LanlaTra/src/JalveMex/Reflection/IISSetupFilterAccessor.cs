/*
 * Reads the path base held in a private field of the IIS integration setup filter, binding the
 * getter by reflection when constructed.
 */
using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Reflection
{
    public class IISSetupFilterAccessor : IObjectAccessor
    {
        public bool IsFullyBound
        {
            get
            {
                return _getPathBaseDelegate != null;
            }
        }

        public object Instance { get; set; }

        public PathString PathBase
        {
            get
            {
                // PathString is a value type, so there is no null result to fall back on; callers
                // check IsFullyBound before reading this property.
                return _getPathBaseDelegate();
            }
        }

        public IISSetupFilterAccessor(object instance)
        {
            Instance = instance;
            _getPathBaseDelegate = LanlaTra.Utilities.Reflection.Reflect
                                   .OnInstance(instance, $"Microsoft.AspNetCore.Server.IISIntegration.IISSetupFilter")
                                   .ForField($"_pathBase", BindingFlags.Instance | BindingFlags.NonPublic)
                                   .BuildGetValueDelegate<PathString>();
        }

        private readonly Func<PathString> _getPathBaseDelegate;
    }
}
