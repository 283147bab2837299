/*
 * Maps the operation attribute on dataflow policy nodes to OperationType values and back.
 * GetOperationFromXml parses the attribute when reading, and ToXAttribute builds on
 * GetOperationTypeAsString to produce the attribute when writing.
 */
using System.Xml;
using System.Xml.Linq;

namespace DalteNo.Policy.Dataflow
{
    public static class OperationHelper
    {
        public const string OPERATION = "operation";
        private const string STRING_BUILDING = "string-build";
        public const string COLLECTION_INDEX = "collection-index";

        /// <summary>
        /// Absent or unknown text yields OperationType.None. The match is exact and case-sensitive,
        /// so "String-Build" also gives None.
        /// </summary>
        public static OperationType GetOperationFromXml(XmlNode node)
        {
            string operationType = Utilities.XmlUtils.GetAttributeValue(node, OPERATION);
            if (operationType != null)
            {
                switch (operationType)
                {
                    case STRING_BUILDING:
                        return OperationType.StringBuilding;
                    case COLLECTION_INDEX:
                        return OperationType.CollectionIndex;
                }
            }
            return OperationType.None;
        }

        /// <summary>
        /// Returns null for None or any unmapped type. XElement constructors ignore null content,
        /// so callers can pass the result straight in and no attribute appears.
        /// </summary>
        public static XAttribute ToXAttribute(OperationType type)
        {
            string operationType = GetOperationTypeAsString(type);
            if (!string.IsNullOrEmpty(operationType))
            {
                return new XAttribute(OperationHelper.OPERATION, operationType);
            }
            return null;
        }

        /// <summary>
        /// Unmapped types give an empty string rather than null, and ToXAttribute treats that as no
        /// attribute.
        /// </summary>
        public static string GetOperationTypeAsString(OperationType type)
        {
            switch (type)
            {
                case OperationType.StringBuilding:
                    return OperationHelper.STRING_BUILDING;
                case OperationType.CollectionIndex:
                    return OperationHelper.COLLECTION_INDEX;
            }
            return string.Empty;
        }
    }
}
