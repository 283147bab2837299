using System.Diagnostics;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Tech;
using LanlaTra.Model;
using NLog;

namespace LanlaTra.Product.Inventory.Ldap
{
    public class LdapComponentAction : IDataflowAction
    {
        private readonly ComponentLdapRule _rule;
        private readonly ILdapUriHelper _ldapUriHelper;
        private readonly IApplicationActivityTracker _applicationActivityTracker;
        private static readonly ILogger Logger = NLogManager.CreateLogger("LdapComponentAction");

        public LdapComponentAction(
            ComponentLdapRule rule,
            ILdapUriHelper ldapUriHelper,
            IApplicationActivityTracker applicationActivityTracker)
        {
            _rule = rule;
            _ldapUriHelper = ldapUriHelper;
            _applicationActivityTracker = applicationActivityTracker;
        }

        /// <summary>
        /// Returns early, recording nothing, when either the connection string or the URI is
        /// missing.
        /// </summary>
        public void Execute(ref DataflowContext context)
        {
            // Get the connectionString object from the location defined by the rule.
            var connectionStringObj = context.GetSpecifiedObject(_rule.ConnectionStringLocation);
            if (connectionStringObj == null)
            {
                return;
            }

            // The current object is passed along so the helper can determine the port from its
            // type. A null or empty result means the type was not recognised.
            var uri = _ldapUriHelper.GetUri(context.ThisObject, connectionStringObj);
            if (string.IsNullOrEmpty(uri))
            {
                return;
            }

            // Each successful execution adds a component; no deduplication happens here.
            _applicationActivityTracker.AddLdapComponent(uri);
            Logger.Trace(() => $"Adding Ldap event for uri: {uri}");
        }
    }
}
