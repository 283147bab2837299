/*
 * Records an LDAP component on the current request's activity when a data-flow rule fires. It
 * reads the connection string from the context location the rule names, turns it into an LDAP URI
 * with the helper using the intercepted object, and adds that URI to the activity. Each missing
 * piece ends the action silently.
 */
using System.ComponentModel.Composition;
using LanlaTra.Mediator;
using LanlaTra.Model.Http;
using NLog;
using LanlaTra.Policy.Tech;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Inventory.Ldap
{
    public class LdapComponentAction : IDataFlowAction
    {
        private static readonly ILogger Logger = Common.Logs.NLogManager.CreateLogger("LdapComponentAction");

        private readonly ComponentLdapRule _rule;
        private readonly IRequestContext _requestContext;
        private readonly ILdapUriHelper _ldapUriHelper;

        public LdapComponentAction(
            ComponentLdapRule rule,
            IRequestContext requestContext,
            ILdapUriHelper ldapUriHelper
        )
        {
            _rule = rule;
            _requestContext = requestContext;
            _ldapUriHelper = ldapUriHelper;
        }

        public void Execute(ref DataFlowContext context)
        {
            var connectionString = context.GetSpecifiedObject(_rule.ConnectionStringLocation);
            if (connectionString == null)
            {
                return;
            }

            var data = _requestContext.Current;
            if (data?.Activity == null)
            {
                return;
            }

            // context.ThisObject is the object whose type decides the port; the helper returns
            // null or empty for unrecognised types or input, so nothing is recorded for them.
            var ldapString = _ldapUriHelper.GetUri(context.ThisObject, connectionString);
            if (string.IsNullOrEmpty(ldapString))
            {
                return;
            }

            data.Activity.AddLdapComponent(ldapString);

            Logger.Trace(() => $"Adding Ldap event for uri: {ldapString}");
        }
    }
}
