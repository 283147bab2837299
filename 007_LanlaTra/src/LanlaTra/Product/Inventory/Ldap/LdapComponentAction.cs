/*
 * Dataflow action that records an LDAP connection. On Execute it reads the connection-string
 * object from the context location named by the rule. It turns that object and the context's
 * current object into a URI through the helper, then hands the URI to the activity tracker.
 */
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Tech;
using LanlaTra.Model;
using NLog;

namespace LanlaTra.Product.Inventory.Ldap
{
    public class LdapComponentAction : IDataflowAction
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(LdapComponentAction));

        private readonly ComponentLdapRule _rule;
        private readonly ILdapUriHelper _ldapUriHelper;
        private readonly IApplicationActivityTracker _applicationActivityTracker;

        public LdapComponentAction(ComponentLdapRule rule, ILdapUriHelper ldapUriHelper, IApplicationActivityTracker applicationActivityTracker)
        {
            _rule = rule;
            _ldapUriHelper = ldapUriHelper;
            _applicationActivityTracker = applicationActivityTracker;
        }

        public void Execute(ref DataflowContext context)
        {
            var connectionStringObj = context.GetSpecifiedObject(_rule.ConnectionStringLocation);
            // A missing connection object or an empty URI ends the action silently, and nothing is
            // tracked.
            if (connectionStringObj == null) return;

            var uri = _ldapUriHelper.GetUri(context.ThisObject, connectionStringObj);
            if (string.IsNullOrEmpty(uri)) return;

            _applicationActivityTracker.AddLdapComponent(uri);
            Logger.Trace(() => $"Adding Ldap event for uri: {uri}");
        }
    }
}
