/*
 * Defines the inventory rule kinds for databases, LDAP, web-service calls and technologies, each
 * typed Inventory and built from shared rule details. Each has a static CreateFromXml that reads
 * attributes from a policy XML node and a ToXElement that writes a method element. The three
 * component rules carry a DataPointer built from the node's source attribute; the technology rule
 * writes its details through CommonRuleDetails instead. ApplyConfigurationToPolicy removes each
 * kind by type according to its inventory flags.
 */
using System.Xml;
using System.Xml.Linq;
using LanlaTra.Policy.Dataflow;

namespace LanlaTra.Policy.Tech
{
	public class ComponentDatabaseRule : Rule
	{
		public string DatabaseType { get; set; }

		public DataPointer ConnectionStringLocation { get; set; }

		public override string ActionCategory => "ComponentDatabaseRule";

		public ComponentDatabaseRule(string name, CommonRuleDetails ruleDetails, string databaseType, DataPointer source) : base(name, RuleType.Inventory, ruleDetails)
		{
			DatabaseType = databaseType;
			ConnectionStringLocation = source;
		}

		public static ComponentDatabaseRule CreateFromXml(XmlNode dbNode)
		{
			// The node must carry name, dbType and source attributes; a missing one returns null
			// from the indexer and .Value then throws.
			string name = dbNode.Attributes["name"].Value;
			CommonRuleDetails details = CommonRuleDetails.CreateFromXml(dbNode);
			string databaseType = dbNode.Attributes["dbType"].Value;
			DataPointer source = DataPointer.Create("source", dbNode.Attributes["source"].Value);
			return new ComponentDatabaseRule(name, details, databaseType, source);
		}

		/// <summary>
		/// Writes only name, signature, the connection-string pointer, dbType and actionId, unlike
		/// TechnologyRule, which emits all its rule details.
		/// </summary>
		public XElement ToXElement()
		{
			return new XElement("method",
				new XAttribute("name", this.Name),
				new XAttribute("signature", this.MethodSignature),
				ConnectionStringLocation.ToXAttribute(),
				new XAttribute("dbType", this.DatabaseType),
				new XAttribute("actionId", ActionId));
		}
	}

	public class ComponentLdapRule : Rule
	{
		public DataPointer ConnectionStringLocation { get; set; }

		public override string ActionCategory => "ComponentLdapRule";

		/// <summary>
		/// Unlike the database rule, no database type is kept; the DataPointer alone locates the
		/// connection string.
		/// </summary>
		public ComponentLdapRule(string name, CommonRuleDetails ruleDetails, DataPointer source) : base(name, RuleType.Inventory, ruleDetails)
		{
			ConnectionStringLocation = source;
		}

		public XElement ToXElement()
		{
			return new XElement("method",
				new XAttribute("name", this.Name),
				new XAttribute("signature", this.MethodSignature),
				ConnectionStringLocation.ToXAttribute(),
				new XAttribute("actionId", ActionId));
		}

		public static Rule CreateFromXml(XmlNode ldapNode)
		{
			CommonRuleDetails details = CommonRuleDetails.CreateFromXml(ldapNode);
			string name = ldapNode.Attributes["name"].Value;
			DataPointer source = DataPointer.Create("source", ldapNode.Attributes["source"].Value);

			return new ComponentLdapRule(name, details, source);
		}
	}

	public class ComponentWsRule : Rule
	{
		/// <summary>
		/// Pointer to where the call's URL is found, built from the node's source attribute.
		/// </summary>
		public DataPointer UrlLocation { get; set; }

		public override string ActionCategory => "ComponentWsRule";

		public ComponentWsRule(string name, CommonRuleDetails ruleDetails, DataPointer source) : base(name, RuleType.Inventory, ruleDetails)
		{
			UrlLocation = source;
		}

		public XElement ToXElement()
		{
			return new XElement("method",
				new XAttribute("name", this.Name),
				new XAttribute("signature", this.MethodSignature),
				UrlLocation.ToXAttribute(),
				new XAttribute("actionId", ActionId));
		}

		public static Rule CreateFromXml(XmlNode wsNode)
		{
			CommonRuleDetails details = CommonRuleDetails.CreateFromXml(wsNode);
			string name = wsNode.Attributes["name"].Value;
            DataPointer source = DataPointer.Create("source", wsNode.Attributes["source"].Value);
			return new ComponentWsRule(name, details, source);
		}
	}

    public class TechnologyRule : Rule
	{
		public override string ActionCategory => "TechnologyRule";

		public TechnologyRule(string name, CommonRuleDetails ruleDetails): base(name, RuleType.Inventory, ruleDetails)
		{
		}

		public XElement ToXElement()
		{
			// Only name is written directly; all other content comes from RuleDetails, attributes
			// first, then child elements.
			XElement element = new XElement("method", new XAttribute("name", this.Name));

			RuleDetails.AddXAttributes(element);

			RuleDetails.AddXElements(element);

			return element;
		}

        public static TechnologyRule CreateFromXml(XmlNode node)
		{
			// Reads only the name attribute here; everything else is parsed by
			// CommonRuleDetails.CreateFromXml.
			string name = node.Attributes["name"].Value;
			CommonRuleDetails details = CommonRuleDetails.CreateFromXml(node);
			return new TechnologyRule(name, details);
		}
	}
}
