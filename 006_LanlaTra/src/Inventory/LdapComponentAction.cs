/*
 * Records an LDAP connection string on the current request's activity when its data-flow event
 * fires. Execute reads the object at the rule's connection-string location. It returns without
 * recording when that object is null or when there is no current request or activity; otherwise it
 * adds the object's ToString() text.
 */
using DalteNo.Policy;
using DalteNo.Utilities;
using LanlaTra.DataFlow;
using LanlaTra.Model;

namespace LanlaTra.Inventory
{
    public class LdapComponentAction : IDataFlowAction
    {
        private readonly ComponentLdapRule _rule;
        private readonly IRequestContext _requestContext;

        public LdapComponentAction(ComponentLdapRule rule, IRequestContext requestContext)
        {
            _rule = rule;
            _requestContext = requestContext;
        }

        public void Execute(ref DataFlowContext context)
        {
            var argObject = context.GetSpecifiedObject(_rule.ConnectionStringLocation);
            if (argObject == null)
            {
                return;
            }

            var requestContext = _requestContext.Current;
            if (requestContext?.Activity == null)
            {
                return;
            }

            requestContext.Activity.AddLdapComponent(argObject.ToString());

            Logging.Log(LoggingLevel.Debug, () => "Adding Ldap event for connString: " + argObject);
        }
    }
}
