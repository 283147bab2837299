using System;
using System.Collections.Concurrent;
using System.Reflection;
using NLog;

namespace LanlaTra.Inventory.Ldap
{
    public class LdapUriHelper : ILdapUriHelper
    {
        private static readonly ILogger Logger = Common.Logs.NLogManager.CreateLogger("LdapUriHelper");

        private readonly ConcurrentDictionary<Type, MethodInfo> _getPortNumberMethodCache = new ConcurrentDictionary<Type, MethodInfo>();

        public string GetUri(object ldapObj, object connectionStringObj)
        {
            if (ldapObj == null || ! (connectionStringObj is string connectionString))
            {
                return null;
            }

            var type = ldapObj.GetType();
            var port = string.Empty;
            // Types are matched by full name, so System.DirectoryServices need not be referenced
            // here; a DirectoryEntry always gets the standard LDAP port 389.
            if (type.FullName == "System.DirectoryServices.DirectoryEntry")
            {
                port = ":389";
            }
            else if (type.FullName == "System.DirectoryServices.Protocols.LdapDirectoryIdentifier")
            {
                var getPortNumberMethod = GetPortNumberMethod(type);
                var portObj = getPortNumberMethod?.Invoke(ldapObj, null);
                // A missing getter, a null port or a non-int port leaves port empty, so the URI is
                // still returned, just without a port suffix.
                if (portObj == null)
                {
                    Logger.Debug(() => $"Could not get port number for LDAP connection string: {connectionString}");
                }
                else if (portObj is int portInt)
                {
                    port = $":{portObj}";
                }
                else
                {
                    Logger.Debug(() => $"Expected port number to have type System.Int32 for LDAP component, but got {portObj.GetType()}");
                }
            }
            else
            {
                Logger.Debug(() => $"Failed to identify LDAP technology \"{ldapObj}\".");
                return null;
            }

            return $"ldap://{connectionString}{port}";
        }

        private MethodInfo GetPortNumberMethod(Type type)
        {
            if (! _getPortNumberMethodCache.TryGetValue(type, out var method))
            {
                var methodName = "get_PortNumber";
                method = type.GetMethod(methodName);
                // Failed lookups are not cached, so they are retried on every call.
                if (method is null)
                {
                    Logger.Debug(() => $"Could not get method info for \"{methodName}\" method from type \"{type}\"");
                    return null;
                }
                
                // TryAdd fails only if another thread cached this type first; the method found
                // here is still returned.
                if (! _getPortNumberMethodCache.TryAdd(type, method))
                {
                    Logger.Debug(() => $"Failed to add \"{methodName}\" method info from type \"{type}\" to cache.");
                }
            }

            return method;
        }
    }
}
