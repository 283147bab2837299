using System;
using System.Collections.Concurrent;
using System.Reflection;
using DalteNo.Logs;

namespace LanlaTra.Product.Inventory.Ldap
{
    public class LdapUriHelper : ILdapUriHelper
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("LdapUriHelper");

        private readonly ConcurrentDictionary<Type, MethodInfo> _getPortNumberMethodCache = new ConcurrentDictionary<Type, MethodInfo>();

        public string GetUri(object ldapObj, object connectionStringObj)
        {
            if (connectionStringObj is null || ldapObj is null)
            {
                return null;
            }

            var ldapType = ldapObj.GetType();

            var port = string.Empty;
            if (ldapType.FullName == "System.DirectoryServices.DirectoryEntry")
            {
                // Note: in .NET, LDAP connections are not required to specify a port, and
                // the port is not discoverable (unless I missed something). The port is only needed
                // by the core sensor to create an inventory item and has no other function.
                // Since we cannot dynamically discover the port being used, we will default to the
                // default port for LDAP connections.
                port = ":389";
            }
            else if (ldapType.FullName == "System.DirectoryServices.Protocols.LdapDirectoryIdentifier")
            {
                // For this type the port is read by reflection. Any non-int value or a failed
                // lookup leaves the port empty instead of failing the whole URI.
                var method = GetPortNumberMethod(ldapType);
                var portObj = method != null ? method.Invoke(ldapObj, null) : null;
                if (portObj != null)
                {
                    if (portObj is int)
                    {
                        port = $":{portObj}";
                    }
                    else
                    {
                        Logger.Debug(() => $"Expected port number to have type {typeof(int)} for LDAP component, but got {portObj.GetType()}");
                    }
                }
                else
                {
                    Logger.Debug(() => $"Could not get port number for LDAP connection string: {connectionStringObj}");
                }
            }
            else
            {
                Logger.Debug(() => $"Failed to identify LDAP technology \"{ldapObj}\".");
                return null;
            }

            return $"ldap://{connectionStringObj}{port}";
        }

        /// <summary>
        /// Looks up the PortNumber getter once per type and caches it. A missing method is not
        /// cached, so the lookup is tried again on the next call.
        /// </summary>
        private MethodInfo GetPortNumberMethod(Type type)
        {
            var methodName = "get_PortNumber";

            if (!_getPortNumberMethodCache.TryGetValue(type, out MethodInfo method))
            {
                method = type.GetMethod(methodName);
                if (method == null)
                {
                    Logger.Debug(() => $"Could not get method info for \"{methodName}\" method from type \"{type}\"");
                    return null;
                }

                // A failed TryAdd means another thread cached the same type first. The method
                // found here is still returned.
                if (!_getPortNumberMethodCache.TryAdd(type, method))
                {
                    Logger.Debug(() => $"Failed to add \"{methodName}\" method info from type \"{type}\" to cache.");
                }
            }

            return method;
        }
    }
}
