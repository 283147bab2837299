/*
 * Reads the virtual path stored in a private field of the in-process IIS HTTP server, through a
 * getter bound by reflection at construction.
 */
using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    public class IISHttpServerAccessor : IObjectAccessor
    {
        public bool IsFullyBound
        {
            get
            {
                // Unlike the accessors that also test Instance, readiness here depends only on
                // whether the getter was bound.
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
                    // Null here means the field could not be bound, not that the server has no
                    // virtual path.
                    return null;
                }
                return _getVirtualPathDelegate();
            }
        }

        public IISHttpServerAccessor(object instance)
        {
            Instance = instance;
            _getVirtualPathDelegate = LanlaTra.Utilities.Reflection.Reflect
                                      .OnInstance(instance, $"Microsoft.AspNetCore.Server.IIS.Core.IISHttpServer")
                                      .ForField($"_virtualPath", BindingFlags.Instance | BindingFlags.NonPublic)
                                      .BuildGetValueDelegate<string>();
        }

        private readonly Func<string> _getVirtualPathDelegate;
    }
}
