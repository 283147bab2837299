/*
 * Maps operation types to and from the names kept in a rule's operation XML attribute, so the read
 * and write paths of the rule classes use the same three names.
 */
using System.Xml;

namespace DalteNo.Policy.Dataflow
{
    using System.Xml.Linq;
    using DalteNo.Utilities;

    public static class OperationHelper
    {
        public const string OPERATION = "operation";
        private const string STRING_BUILDING = "string-build";
        public const string COLLECTION_INDEX = "collection-index";
        private const string STRUCT_DATAFLOW = "struct-dataflow";

        /// <summary>
        /// A missing or unrecognized attribute value yields OperationType.None rather than an
        /// error.
        /// </summary>
        public static OperationType GetOperationFromXml(XmlNode node)
        {
            return GetOperationFromString(XmlUtils.GetAttributeValue(node, OPERATION));
        }

        public static OperationType GetOperationFromString(string operation)
        {
            switch (operation)
            {
                case STRING_BUILDING:
                    return OperationType.StringBuilding;
                case COLLECTION_INDEX:
                    return OperationType.CollectionIndex;
                case STRUCT_DATAFLOW:
                    return OperationType.StructDataflow;
                default:
                    return OperationType.None;
            }
        }

        /// <summary>
        /// Returns null for None, and the XElement constructors in the rule classes skip null
        /// content, so rules without an operation get no operation attribute.
        /// </summary>
        public static XAttribute ToXAttribute(OperationType type)
        {
            string attribute = GetOperationTypeAsString(type);

            if (!string.IsNullOrEmpty(attribute))
            {
                return new XAttribute(OPERATION, attribute);
            }

            return null;
        }

        public static string GetOperationTypeAsString(OperationType type)
        {
            // Must stay the inverse of GetOperationFromString: a name added to one switch but not
            // the other would make a rule lose its operation when written and read back.
            switch (type)
            {
                case OperationType.StringBuilding:
                {
                    return STRING_BUILDING;
                }
                case OperationType.CollectionIndex:
                {
                    return COLLECTION_INDEX;
                }
                case OperationType.StructDataflow:
                {
                    return STRUCT_DATAFLOW;
                }
                case OperationType.None:
                default:
                {
                    return string.Empty;
                }
            }
        }
    }
}
