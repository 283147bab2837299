/*
 * Records an LDAP component on the current request's activity. Execute takes the object at the
 * rule's connection-string location and requires a current activity. It then asks the URI helper
 * to build a URI from the instrumented instance and that object; a null or empty result stops
 * without recording anything.
 */
using DalteNo.Logs;
using DalteNo.Policy.Tech;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Inventory.Ldap
{
    public class LdapComponentAction : IDataFlowAction
    {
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
            object urlObject = context.GetSpecifiedObject(_rule.ConnectionStringLocation);
            if (urlObject == null)
            {
                return;
            }

            RequestContext requestContext = _requestContext.Current;
            if (requestContext?.Activity == null)
            {
                return;
            }

            // The helper receives both the instance the method was called on and the located
            // object, and its result is the only text recorded.
            string uri = _ldapUriHelper.GetUri(context.ThisObject, urlObject);
            if (string.IsNullOrEmpty(uri))
            {
                return;
            }

            requestContext.Activity.AddLdapComponent(uri);

            Logging.LogVerbose(() => "Adding Ldap event for uri: " + uri);
        }
    }
}
