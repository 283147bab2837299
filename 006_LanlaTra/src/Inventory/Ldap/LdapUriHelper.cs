using System;
using System.Collections.Concurrent;
using System.Reflection;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Inventory.Ldap
{
    /// <inheritdoc />
    public class LdapUriHelper : ILdapUriHelper
    {
        /// <summary>
        /// Caches the reflected port getter per runtime type so reflection lookup runs once per
        /// LDAP type; concurrent because GetUri may run on many request threads.
        /// </summary>
        private readonly ConcurrentDictionary<Type, MethodInfo> _getPortNumberMethodCache =
            new ConcurrentDictionary<Type, MethodInfo>();

        /// <inheritdoc />
        public string GetUri(object ldapObj, object connectionStringObj)
        {
            // If LDAP object or connection string is `null`, exit
            if (ldapObj == null || connectionStringObj == null)
            {
                return null;
            }

            // Types are matched by full name string rather than by reference, so no compile-time
            // dependency on System.DirectoryServices assemblies is needed.
            var type = ldapObj.GetType();
            string portString = string.Empty;

            if (type.FullName == "System.DirectoryServices.DirectoryEntry")
            {
                // `DirectoryServices.DirectoryEntry` does not have access to an exposed property or method
                // that retrieves a port number from the instance that is being examined. Because of this, the
                // default port 389 is assumed.
                portString = ":389";
            }
            else if (type.FullName == "System.DirectoryServices.Protocols.LdapDirectoryIdentifier")
            {
                // `LdapDirectoryIdentifier` does have the required functionality to access the port number,
                // so we will try and dynamically access the method to retrieve that value.
                MethodInfo methodInfo = GetPortNumberMethod(type);
                // A null MethodInfo (getter not found) yields null here and falls into the "could
                // not get port" branch, leaving the address without a port.
                object portObj = methodInfo?.Invoke(ldapObj, null);

                if (portObj == null)
                {
                    Logging.LogDebug(
                        () => string.Format("Could not get port number for LDAP connection string: {0}",
                            connectionStringObj));
                }
                else if (portObj is int port)
                {
                    portString = $":{port}";
                }
                else
                {
                    Logging.LogDebug(
                        () => string.Format("Expected port number to have type System.Int32 for LDAP component, but got {0}",
                            portObj.GetType()));
                }
            }
            else
            {
                // Unknown LDAP object
                Logging.LogDebug(
                    () => string.Format("Failed to identify LDAP technology \"{0}\".", ldapObj));
                return null;
            }

            return string.Format("ldap://{0}{1}", connectionStringObj, portString);
        }

        private MethodInfo GetPortNumberMethod(Type type)
        {
            // A lookup miss is not cached, so a type lacking the getter is reflected again on
            // every call.
            if (!_getPortNumberMethodCache.TryGetValue(type, out MethodInfo methodInfo))
            {
                const string methodName = "get_PortNumber";
                methodInfo = type.GetMethod(methodName);

                if (methodInfo == null)
                {
                    Logging.LogDebug(
                        () => string.Format("Could not get method info for \"{0}\" method from type \"{1}\"",
                            methodName, type));
                    return null;
                }

                // TryAdd fails only when another thread cached the same type first; the value
                // found here is still returned, so the failure is only logged.
                if (!_getPortNumberMethodCache.TryAdd(type, methodInfo))
                {
                    Logging.LogDebug(
                        () => string.Format("Failed to add \"{0}\" method info from type \"{1}\" to cache.",
                            methodName, type));
                }
            }

            return methodInfo;
        }
    }
}
