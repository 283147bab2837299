using DalteNo.Logs;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Inventory.Ldap
{
	public class LdapComponentAction : IDataFlowAction
	{
		private readonly DalteNo.Policy.Tech.ComponentLdapRule _rule;

		private readonly IRequestContext _requestContext;

		private readonly ILdapUriHelper _ldapUriHelper;

		public LdapComponentAction(DalteNo.Policy.Tech.ComponentLdapRule rule, IRequestContext requestContext, ILdapUriHelper ldapUriHelper)
		{
			_rule = rule;
			_requestContext = requestContext;
			_ldapUriHelper = ldapUriHelper;
		}

		public void Execute(ref DataFlowContext context)
		{
			object specifiedObject = context.GetSpecifiedObject(_rule.ConnectionStringLocation);
			if (specifiedObject == null)
			{
				return;
			}
			RequestContext current = _requestContext.Current;
			if (((current != null) ? current.Activity : null) == null)
			{
				return;
			}
			string uri = _ldapUriHelper.GetUri(context.ThisObject, specifiedObject);
			if (string.IsNullOrEmpty(uri))
			{
				return;
			}
			current.Activity.AddLdapComponent(uri);
			// The lambda defers building the message until verbose logging is enabled.
			Logging.LogVerbose(new NLog.LogMessageGenerator(() => "Adding Ldap event for uri: " + uri));
		}
	}
}
