/*
 * Builds an LdapComponentAction for a rule, giving every action its own new LdapUriHelper instead
 * of a shared one.
 */
using DalteNo.Logs;
using DalteNo.Policy.Tech;
using DalteNo.Utilities;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Inventory.Ldap
{
    public class LdapComponentActionFactory
    {
        public LdapComponentAction Create(ComponentLdapRule rule,
            IRequestContext requestContext)
        {
            return new LdapComponentAction(rule, requestContext,
                new LdapUriHelper());
        }
    }
}
