/*
 * Records an LDAP component on the current request's activity during a data-flow step, taking the
 * connection string from the location the rule names. A missing value, request or activity makes
 * it return without recording.
 */
namespace LanlaTra.Sensors.Inventory
{
    using Common.Logs;
    using Common.Policy.Tech;
    using Common.Service;
    using DataFlow;
    using Model;
    using NLog;

    public class LdapComponentAction : IDataFlowAction
    {
        private readonly ComponentLdapRule rule;
        private readonly IRequestContext requestContext;

        public LdapComponentAction(ComponentLdapRule rule, IRequestContext requestContext)
        {
            this.rule = rule;
            this.requestContext = requestContext;
        }

        public void Execute(ref DataFlowContext context)
        {
            object connString = context.GetSpecifiedObject(rule.ConnectionStringLocation) as object;

            if (connString == null)
                return;

            RequestContext current = requestContext.Current;

            if (current?.Activity == null)
            {
                return;
            }

            // Only the ToString text is stored, and unlike the database action no type goes with
            // it.
            current.Activity.AddLdapComponent(connString.ToString());

            Logging.LogVerbose(() => string.Format("Adding Ldap event for connString: {0}", connString));
        }
    }
}
