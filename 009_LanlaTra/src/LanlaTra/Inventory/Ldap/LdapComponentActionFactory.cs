/*
 * Gives each LDAP action its own new LdapUriHelper, so port-method caches are per action.
 */
using LanlaTra.Sensors.Model;

namespace LanlaTra.Inventory.Ldap
{
	public class LdapComponentActionFactory
	{
		public LdapComponentAction Create(DalteNo.Policy.Tech.ComponentLdapRule rule, IRequestContext requestContext)
		{
			return new LdapComponentAction(rule, requestContext, new LdapUriHelper());
		}
	}
}
