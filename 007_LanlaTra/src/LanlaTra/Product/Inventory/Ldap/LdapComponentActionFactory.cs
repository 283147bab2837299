/*
 * Builds an LDAP action for a rule, giving each action its own new URI helper and the caller's
 * tracker.
 */
using LanlaTra.Instrumentation.Policy.Tech;
using LanlaTra.Model;

namespace LanlaTra.Product.Inventory.Ldap
{
    public class LdapComponentActionFactory
    {
        public LdapComponentAction Create(ComponentLdapRule rule, IApplicationActivityTracker applicationActivityTracker)
        {
            return new LdapComponentAction(rule, new LdapUriHelper(), applicationActivityTracker);
        }
    }
}
