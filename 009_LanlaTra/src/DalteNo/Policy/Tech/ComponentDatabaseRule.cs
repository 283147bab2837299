/*
 * Describes an inventory rule for a database call and converts between that rule and its XML form.
 * The rule carries the database type and a DataPointer to where the connection string is found.
 */
using System.Xml;
using System.Xml.Linq;
using DalteNo.Policy.Dataflow;

namespace DalteNo.Policy.Tech
{
    public class ComponentDatabaseRule : Rule
    {
        private string databaseType;

        private DataPointer source;


        public string DatabaseType
        {
            get { return databaseType; }
            set { databaseType = value; }
        }

        public DataPointer ConnectionStringLocation
        {
            get { return source; }
            set { source = value; }
        }

        public ComponentDatabaseRule(string name, CommonRuleDetails ruleDetails, string databaseType, DataPointer source) : base(name, RuleType.Inventory, ruleDetails)
        {
            DatabaseType = databaseType;
            ConnectionStringLocation = source;
        }

        public static ComponentDatabaseRule CreateFromXml(XmlNode dbNode)
        {
            // The name, dbType and source attributes must all be present; a missing one makes the
            // indexer return null and the .Value read throw.
            var name = dbNode.Attributes["name"].Value;
            var details = CommonRuleDetails.CreateFromXml(dbNode);

            var dbType = dbNode.Attributes["dbType"].Value;
            var location = DataPointer.Create("source", dbNode.Attributes["source"].Value);

            return new ComponentDatabaseRule(name, details, dbType, location);
        }

        public XElement ToXElement()
        {
            // Unlike TechnologyRule, this does not call RuleDetails.AddXAttributes or AddXElements
            // and writes only these five attributes; a null DatabaseType makes the XAttribute
            // constructor throw.
            var xml = new XElement("method",
                                   new XAttribute("name", Name),
                                   new XAttribute("signature", MethodSignature),
                                   ConnectionStringLocation.ToXAttribute(),
                                   new XAttribute("dbType", DatabaseType),
                                   new XAttribute("actionId", ActionId));
            return xml;
        }
    }
}
