/*
 * Builds an LdapComponentAction, giving each one a fresh LdapUriHelper, so its reflection cache is
 * per action.
 */
using LanlaTra.Mediator;
using LanlaTra.Model.Http;
using LanlaTra.Policy.Tech;

namespace LanlaTra.Inventory.Ldap
{
    public class LdapComponentActionFactory
    {
        public LdapComponentAction Create(ComponentLdapRule rule, IRequestContext requestContext)
        {
            return new LdapComponentAction(rule, requestContext, new LdapUriHelper());
        }
    }
}
