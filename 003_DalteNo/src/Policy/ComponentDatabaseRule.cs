/*
 * Defines an inventory rule for a database component method that keeps the database type and a
 * pointer to where the connection string is read from. CreateFromXml builds the rule from a policy
 * method node, and ToXElement writes it back as a method element.
 */
using System.Xml;
using System.Xml.Linq;

namespace DalteNo.Policy
{
    public class ComponentDatabaseRule : Rule
    {
        public string DatabaseType { get; set; }
        public DataPointer ConnectionStringLocation { get; set; }

        public ComponentDatabaseRule(string name, CommonRuleDetails ruleDetails, string databaseType, DataPointer source) : base(name, RuleType.Inventory, ruleDetails)
        {
            DatabaseType = databaseType;
            ConnectionStringLocation = source;
        }

        /// <summary>
        /// The name, dbType and source attributes must all be present: the indexer returns null for
        /// a missing attribute, so reading Value throws.
        /// </summary>
        public static ComponentDatabaseRule CreateFromXml(XmlNode dbNode)
        {
            string name = dbNode.Attributes["name"].Value;
            CommonRuleDetails ruleDetails = CommonRuleDetails.CreateFromXml(dbNode);

            string databaseType = dbNode.Attributes["dbType"].Value;

            DataPointer source = DataPointer.Create("source", dbNode.Attributes["source"].Value);

            return new ComponentDatabaseRule(name, ruleDetails, databaseType, source);
        }

        /// <summary>
        /// Writes exactly these five attributes in this order, and ConnectionStringLocation must be
        /// set because ToXAttribute is called on it directly.
        /// </summary>
        public XElement ToXElement()
        {
            return new XElement("method",
                    new XAttribute("name", Name),
                    new XAttribute("signature", MethodSignature),
                    ConnectionStringLocation.ToXAttribute(),
                    new XAttribute("dbType", DatabaseType),
                    new XAttribute("actionId", ActionId)
                );
        }
    }
}
