/*
 * Defines the inventory rule types for database, LDAP and web-service calls and for technology
 * detection, each built from a policy XML element and written back to one. Every type passes
 * RuleType.Inventory to the base, with common details parsed by CommonRuleDetails. The three
 * component types add a DataPointer created from the element's source attribute.
 * GetPolicyModifiedByConfiguration drops each of these classes when its feature setting is off.
 */
using DalteNo.Policy.Dataflow;
using System.Xml;
using System.Xml.Linq;

namespace DalteNo.Policy.Tech
{
    public class ComponentDatabaseRule : Rule
    {
        public string DatabaseType { get; set; }
        public DataPointer ConnectionStringLocation { get; set; }

        public ComponentDatabaseRule(string name, CommonRuleDetails ruleDetails, string databaseType, DataPointer source)
            : base(name, RuleType.Inventory, ruleDetails)
        {
            // DatabaseType is free text taken from the type attribute and written back unchanged.
            DatabaseType = databaseType;
            ConnectionStringLocation = source;
        }

        /// <summary>
        /// Reads name, type and source straight from the DbRule element's own attributes. A missing
        /// attribute makes the indexer return null, so .Value throws NullReferenceException.
        /// </summary>
        public static ComponentDatabaseRule CreateFromXml(XmlNode dbNode)
        {
            //<DbRule name="SQL Server" method="System.Data.SqlClient.SqlConnection.Open" detect="StackTrace" type="SQLServer">
            // <TrackArgument source= "method:0.ConnectionString"/>
            //</DbRule >
            var name = dbNode.Attributes["name"].Value;
            var ruleDetails = CommonRuleDetails.CreateFromXml(dbNode);
            var databaseType = dbNode.Attributes["type"].Value;
            var source = DataPointer.Create("source", dbNode.Attributes["source"].Value);
            return new ComponentDatabaseRule(name, ruleDetails, databaseType, source);
        }

        public XElement ToXElement()
        {
            // Writes the name, method signature, source pointer attribute, type and actionId.
            return new XElement("DbRule", new XAttribute("name", Name), new XAttribute("method", MethodSignature),
                ConnectionStringLocation.ToXAttribute(), new XAttribute("type", DatabaseType), new XAttribute("actionId", ActionId));
        }
    }

    public class ComponentLdapRule : Rule
    {
        public DataPointer ConnectionStringLocation { get; set; }

        public ComponentLdapRule(string name, CommonRuleDetails ruleDetails, DataPointer source) :
            base(name, RuleType.Inventory, ruleDetails)
        {
            ConnectionStringLocation = source;
        }

        public XElement ToXElement()
        {
            return new XElement("LdapRule", new XAttribute("name", Name), new XAttribute("method", MethodSignature),
                ConnectionStringLocation.ToXAttribute(), new XAttribute("actionId", ActionId));
        }

        /// <summary>
        /// Works like the database rule without a type; name and the source attribute must both be
        /// present on the element.
        /// </summary>
        public static Rule CreateFromXml(XmlNode ldapNode)
        {
            //<LdapRule name="Active Directory" method="System.DirectoryServices.DirectoryEntry.ctor" detect="StackTrace" >
            //  <TrackArgument source= "method:0.path"/>
            //</LdapRule >
            var ruleDetails = CommonRuleDetails.CreateFromXml(ldapNode);
            var name = ldapNode.Attributes["name"].Value;
            var source = DataPointer.Create("source", ldapNode.Attributes["source"].Value);
            return new ComponentLdapRule(name, ruleDetails, source);
        }
    }

    public class ComponentWsRule : Rule
    {
        public DataPointer UrlLocation { get; set; }

        public ComponentWsRule(string name, CommonRuleDetails ruleDetails, DataPointer source)
            : base(name, RuleType.Inventory, ruleDetails)
        {
            UrlLocation = source;
        }

        public XElement ToXElement()
        {
            return new XElement("WsRule", new XAttribute("name", Name), new XAttribute("method", MethodSignature),
                UrlLocation.ToXAttribute(), new XAttribute("actionId", ActionId));
        }

        /// <summary>
        /// This method reads no type attribute; only name, common details and the source pointer
        /// are kept.
        /// </summary>
        public static Rule CreateFromXml(XmlNode wsNode)
        {
            //<WsRule name="SOAP Client" method="System.Net.WebRequest.Create" detect="StackTrace" type="soap">
            // <TrackArgument source= "method:0"/>
            // </WsRule >
            var ruleDetails = CommonRuleDetails.CreateFromXml(wsNode);
            var name = wsNode.Attributes["name"].Value;
            var urlLocation = DataPointer.Create("source", wsNode.Attributes["source"].Value);

            return new ComponentWsRule(name, ruleDetails, urlLocation);
        }
    }

    public class TechnologyRule : Rule
    {
        /// <summary>
        /// The rule's Name holds the hooked method signature, which CreateFromXml takes from the
        /// method attribute.
        /// </summary>
        public TechnologyRule(string name, CommonRuleDetails ruleDetails) : base(name, RuleType.Inventory, ruleDetails)
        {
        }

        public XElement ToXElement()
        {
            // Name goes back out as the method attribute, then RuleDetails adds its own attributes
            // and child elements.
            var element = new XElement("TechnologyRule", new XAttribute("method", Name));
            RuleDetails.AddXAttributes(element);
            RuleDetails.AddXElements(element);
            return element;
        }

        public static TechnologyRule CreateFromXml(XmlNode node)
        {
            //<TechnologyRule method="System.Web.Mvc.Controller.OnAuthorization">
            //  <Spec type="Controller" adjective="Dispatch" verb="dispatch"/>
            //  <Spec type="File Path Traversal" verb="process"/>
            //</TechnologyRule>

            var methodSig = node.Attributes["method"].Value;
            var ruleDetails = CommonRuleDetails.CreateFromXml(node);
            return new TechnologyRule(methodSig, ruleDetails);
        }
    }
}
