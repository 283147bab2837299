/*
 * Reads the virtual path stored in a private field of the in-process IIS server setup filter,
 * through a getter bound by reflection at construction.
 */
using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    public class IISServerSetupFilterAccessor : IObjectAccessor
    {
        public bool IsFullyBound
        {
            get
            {
                // Readiness depends only on the getter; Instance is not tested, unlike the
                // accessors that check both.
                return _getVirtualPathDelegate != null;
            }
        }

        public object Instance { get; set; }

        public string VirtualPath
        {
            get
            {
                if (_getVirtualPathDelegate == null)
                {
                    // Null here means the field could not be bound, not that the filter holds no
                    // virtual path.
                    return null;
                }
                return _getVirtualPathDelegate();
            }
        }

        public IISServerSetupFilterAccessor(object instance)
        {
            Instance = instance;
            _getVirtualPathDelegate = LanlaTra.Utilities.Reflection.Reflect
                                      .OnInstance(instance, $"Microsoft.AspNetCore.Server.IIS.Core.IISServerSetupFilter")
                                      .ForField($"_virtualPath", BindingFlags.Instance | BindingFlags.NonPublic)
                                      .BuildGetValueDelegate<string>();
        }

        private readonly Func<string> _getVirtualPathDelegate;
    }
}
