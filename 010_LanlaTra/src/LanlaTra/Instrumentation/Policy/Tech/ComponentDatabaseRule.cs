/*
 * Inventory rule that records where a database connection string is found and which database type
 * it belongs to. CreateFromXml reads a rule from a policy XML node, and ToXElement writes it back
 * as a method element that carries the same source pointer and dbType.
 */
using System.Xml;
using System.Xml.Linq;

namespace LanlaTra.Instrumentation.Policy.Tech
{
    public class ComponentDatabaseRule : Rule
    {
        public string DatabaseType { get; set; }

        public DataPointer ConnectionStringLocation { get; set; }

        public override string ActionCategory
        {
            get
            {
                return "ComponentDatabaseRule";
            }
        }

        public ComponentDatabaseRule(string name, CommonRuleDetails ruleDetails, string databaseType, DataPointer source)
            : base(name, RuleType.Inventory, ruleDetails)
        {
            DatabaseType = databaseType;
            ConnectionStringLocation = source;
        }

        /// <summary>
        /// Requires the name, dbType and source attributes. A missing one makes the attribute
        /// indexer return null, so reading Value throws NullReferenceException. The remaining
        /// details come from CommonRuleDetails.
        /// </summary>
        public static ComponentDatabaseRule CreateFromXml(XmlNode dbNode)
        {
            var name = dbNode.Attributes["name"].Value;
            var ruleDetails = CommonRuleDetails.CreateFromXml(dbNode);
            var databaseType = dbNode.Attributes["dbType"].Value;
            var source = DataPointer.Create("source", dbNode.Attributes["source"].Value);

            return new ComponentDatabaseRule(name, ruleDetails, databaseType, source);
        }

        /// <summary>
        /// The signature and actionId come from the base Rule. The source pointer renders its own
        /// attribute through ToXAttribute.
        /// </summary>
        public XElement ToXElement()
        {
            return new XElement("method",
                new XAttribute("name", Name),
                new XAttribute("signature", MethodSignature),
                ConnectionStringLocation.ToXAttribute(),
                new XAttribute("dbType", DatabaseType),
                new XAttribute("actionId", ActionId));
        }
    }
}
