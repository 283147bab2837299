using System.Xml;
using System.Xml.Linq;
using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;

namespace DalteNo.Policy.Tech
{
    /// <summary>
    /// Inventory rule that records the database type and where the connection string is read from
    /// in the hooked call.
    /// </summary>
    public class ComponentDatabaseRule : Rule
    {
        public string DatabaseType { get; set; }
        public DataPointer ConnectionStringLocation { get; set; }

        /// <summary>
        /// Constructor for creating a DB Rule to report to the server.
        /// </summary>
        /// <param name="name">name of the method</param>
        /// <param name="ruleDetails">common properties</param>
        /// <param name="databaseType">type of the database as string</param>
        /// <param name="source">pointer determining the sensor's detection point for the connection string.</param>
        public ComponentDatabaseRule(string name, CommonRuleDetails ruleDetails, string databaseType, DataPointer source)
                : base(name, RuleType.Inventory, ruleDetails)
        {
            DatabaseType = databaseType;
            ConnectionStringLocation = source;
        }

        /// <summary>
        /// Deserialize a database rule retrieved as part of our policy or from the server.
        /// </summary>
        /// <param name="dbNode"></param>
        /// <returns></returns>
        public static ComponentDatabaseRule CreateFromXml(XmlNode dbNode)
        {
            // The name, dbType and source attributes are required; a missing one throws
            // NullReferenceException.
            string name = dbNode.Attributes["name"].Value;
            CommonRuleDetails ruleDetails = CommonRuleDetails.CreateFromXml(dbNode);
            string databaseType = dbNode.Attributes["dbType"].Value;
            DataPointer source = DataPointer.Create("source", dbNode.Attributes["source"].Value);
            return new ComponentDatabaseRule(name, ruleDetails, databaseType, source);
        }

        /// <summary>
        /// Serializes with the signature and actionId from the base rule. DatabaseType must be
        /// non-null or the XAttribute constructor throws.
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
