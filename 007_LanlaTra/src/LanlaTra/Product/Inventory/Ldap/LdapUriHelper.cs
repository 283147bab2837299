using System;
using System.Collections.Concurrent;
using System.Reflection;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Product.Inventory.Ldap
{
    /// <summary>
    /// Generate a URI from a LDAP connection string object. The port number is extracted from the LDAP object,
    /// the connection string is then placed in the proper URI schema.
    /// </summary>
    public class LdapUriHelper : ILdapUriHelper
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(LdapUriHelper));
        private readonly ConcurrentDictionary<Type, MethodInfo> _getPortNumberMethodCache = new ConcurrentDictionary<Type, MethodInfo>();

        public string GetUri(object ldapObj, object connectionStringObj)
        {
            if (ldapObj is null || connectionStringObj is null) return null;

            var ldapType = ldapObj.GetType();

            var port = string.Empty;
            // Types are matched by full name, so the code needs no compile-time reference to
            // System.DirectoryServices.
            if (ldapType.FullName == "System.DirectoryServices.DirectoryEntry")
            {
                port = ":389";
            }
            else if (ldapType.FullName == "System.DirectoryServices.Protocols.LdapDirectoryIdentifier")
            {
                var getPortNumber = GetPortNumberMethod(ldapType);

                // If the getter is missing, returns null, or returns a non-int, port stays empty
                // and the URI is built without a port.
                object portObj = getPortNumber?.Invoke(ldapObj, null);
                if (portObj is null)
                {
                    Logger.Debug(() => $"Could not get port number for LDAP connection string: {connectionStringObj}");
                }
                else if (portObj is int)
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

            return $"ldap://{connectionStringObj}{port}";
        }

        private MethodInfo GetPortNumberMethod(Type type)
        {
            if (!_getPortNumberMethodCache.TryGetValue(type, out var getPortNumber))
            {
                var methodName = "get_PortNumber";
                // A type without the getter is not cached, so the reflection lookup repeats on
                // every call for it.
                getPortNumber = type.GetMethod(methodName);
                if (getPortNumber is null)
                {
                    Logger.Debug(() => $"Could not get method info for \"{methodName}\" method from type \"{type}\"");
                    return null;
                }

                // TryAdd fails when another thread cached the type first; the MethodInfo found
                // here is still returned.
                if (!_getPortNumberMethodCache.TryAdd(type, getPortNumber))
                {
                    Logger.Debug(() => $"Failed to add \"{methodName}\" method info from type \"{type}\" to cache.");
                }
            }

            return getPortNumber;
        }
    }
}
