using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Tech;
using LanlaTra.Model;

namespace LanlaTra.Product.Inventory.Ldap
{
    /// <summary>
    /// This class builds LdapComponentAction objects so that it is easier to mock Ldap components during unit tests.
    /// </summary>
    public class LdapComponentActionFactory
    {
        public LdapComponentAction Create(ComponentLdapRule rule, IApplicationActivityTracker applicationActivityTracker)
        {
            // A new helper is created per action, so each action has its own port-method cache.
            return new LdapComponentAction(rule, new LdapUriHelper(), applicationActivityTracker);
        }
    }
}
