/*
 * An inventory rule that records a database type and where the connection string sits in a hooked
 * call. CreateFromXml reads the name, dbType and source attributes plus the shared rule details
 * from a node. ToXElement writes a method element back with name, signature, source, dbType and
 * actionId.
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

        public ComponentDatabaseRule(string name, CommonRuleDetails ruleDetails, string databaseType, DataPointer source)
            : base(name, RuleType.Inventory, ruleDetails)
        {
            this.DatabaseType = databaseType;
            this.ConnectionStringLocation = source;
        }

        public static ComponentDatabaseRule CreateFromXml(XmlNode dbNode)
        {
            // Each of these attributes is required: if name, dbType or source is missing, the
            // indexer returns null and reading Value throws.
            var name = dbNode.Attributes["name"].Value;
            var ruleDetails = CommonRuleDetails.CreateFromXml(dbNode);

            var dbType = dbNode.Attributes["dbType"].Value;
            var source = DataPointer.Create("source", dbNode.Attributes["source"].Value);

            return new ComponentDatabaseRule(name, ruleDetails, dbType, source);
        }

        public XElement ToXElement()
        {
            return new XElement("method",
                new XAttribute("name", this.Name),
                new XAttribute("signature", this.MethodSignature),
                this.ConnectionStringLocation.ToXAttribute(),
                new XAttribute("dbType", this.DatabaseType),
                new XAttribute("actionId", this.ActionId));
        }
    }
}
