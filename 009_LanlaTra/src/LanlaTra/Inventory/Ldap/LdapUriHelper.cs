using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalteNo.Logs;

namespace LanlaTra.Inventory.Ldap
{
	public class LdapUriHelper : ILdapUriHelper
	{
		private readonly ConcurrentDictionary<Type, MethodInfo> _portNumberMethods = new ConcurrentDictionary<Type, MethodInfo>();

		public string GetUri(object ldapObj, object connectionStringObj)
		{
			if (ldapObj == null || connectionStringObj == null)
			{
				return null;
			}
			Type type = ldapObj.GetType();
			string port = string.Empty;
			if (type.FullName == "System.DirectoryServices.DirectoryEntry")
			{
				// No port is read from DirectoryEntry, so the standard LDAP port 389 is assumed.
				port = ":389";
			}
			else if (type.FullName == "System.DirectoryServices.Protocols.LdapDirectoryIdentifier")
			{
				MethodInfo portNumberMethod = GetPortNumberMethod(type);
				object portNumber = (portNumberMethod != null) ? portNumberMethod.Invoke(ldapObj, null) : null;
				if (portNumber == null)
				{
					Logging.LogDebug(new NLog.LogMessageGenerator(() => string.Format("Could not get port number for LDAP connection string: {0}", connectionStringObj)));
				}
				else if (portNumber is int)
				{
					port = string.Format(":{0}", portNumber);
				}
				else
				{
					Logging.LogDebug(new NLog.LogMessageGenerator(() => string.Format("Expected port number to have type System.Int32 for LDAP component, but got {0}", portNumber.GetType())));
				}
			}
			else
			{
				Logging.LogDebug(new NLog.LogMessageGenerator(() => string.Format("Failed to identify LDAP technology \"{0}\".", ldapObj)));
				// Unrecognized types yield null, which LdapComponentAction treats as nothing to
				// record.
				return null;
			}
			return string.Format("ldap://{0}{1}", connectionStringObj, port);
		}

		private MethodInfo GetPortNumberMethod(Type type)
		{
			MethodInfo methodInfo;
			if (_portNumberMethods.TryGetValue(type, out methodInfo))
			{
				return methodInfo;
			}
			string methodName = "get_PortNumber";
			// GetMethod(string) finds only public methods. A miss is not cached, so the lookup is
			// retried on every call.
			methodInfo = type.GetMethod(methodName);
			if (methodInfo == null)
			{
				Logging.LogDebug(new NLog.LogMessageGenerator(() => string.Format("Could not get method info for \"{0}\" method from type \"{1}\"", methodName, type)));
				return null;
			}
			// TryAdd fails only if another thread cached this type first; the method found here is
			// still returned.
			if (!_portNumberMethods.TryAdd(type, methodInfo))
			{
				Logging.LogDebug(new NLog.LogMessageGenerator(() => string.Format("Failed to add \"{0}\" method info from type \"{1}\" to cache.", methodName, type)));
			}
			return methodInfo;
		}
	}
}
