/*
 * Converts the operation attribute of policy XML to an OperationType and back, using the
 * hyphenated names held in the constants.
 */
using System.Xml;
using DalteNo.Utilities;

namespace LanlaTra.Instrumentation.Policy.Dataflow
{
    public static class OperationHelper
    {
        public const string Operation = "operation";
        public const string CollectionIndex = "collection-index";
        public const string Deserialization = "deserialization";
        const string StringBuilding = "string-build";

        public static OperationType GetOperationFromXml(XmlNode node)
        {
            return GetOperationFromString(XmlUtils.GetAttributeValue(node, Operation));
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, and null or any other text gives
        /// OperationType.None.
        /// </summary>
        public static OperationType GetOperationFromString(string operation)
        {
            if (operation == StringBuilding)
            {
                return OperationType.StringBuilding;
            }

            return operation switch
            {
                CollectionIndex => OperationType.CollectionIndex,
                _               => OperationType.None
            };
        }

        /// <summary>
        /// Inverse of GetOperationFromString for the two named operations; None and any other value
        /// give an empty string.
        /// </summary>
        public static string GetOperationTypeAsString(OperationType type)
        {
            return type switch
            {
                OperationType.StringBuilding => StringBuilding,
                OperationType.CollectionIndex => CollectionIndex,
                _ => string.Empty,
            };
        }

    }
}
