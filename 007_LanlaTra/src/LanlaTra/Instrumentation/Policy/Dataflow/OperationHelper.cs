using System.Xml;
using DalteNo.Utilities;

namespace LanlaTra.Instrumentation.Policy.DataFlow
{
    /// <summary>
    /// Helper methods for populating <see cref="OperationType" /> from xml
    /// </summary>
    public static class OperationHelper
    {
        /// <summary>
        /// The operation attribute name on the xml DataflowModel and Rules
        /// </summary>
        public const string Operation = "operation";

        /// <summary>
        /// The collection index operation value
        /// </summary>
        public const string CollectionIndex = "collection-index";

        /// <summary>
        /// The deserialization operation value
        /// </summary>
        public const string Deserialization = "deserialization";

        /// <summary>
        /// The StringBuilding operation value
        /// </summary>
        private const string StringBuilding = "string-build";

        /// <summary>
        /// Gets the <see cref="OperationType" /> from the given node
        /// </summary>
        /// <param name="node">node with operation attribute</param>
        /// <returns>a <see cref="OperationType" /></returns>
        public static OperationType GetOperationFromXml(XmlNode node)
        {
            // A missing attribute goes to GetOperationFromString, which maps anything unrecognized
            // to None.
            return GetOperationFromString(XmlUtils.GetAttributeValue(node, Operation));
        }

        /// <summary>
        /// Gets the <see cref="OperationType" /> from the given string value
        /// </summary>
        /// <param name="operation">string containing the operation type. see class constants</param>
        /// <returns>a <see cref="OperationType" /></returns>
        public static OperationType GetOperationFromString(string operation)
        {
            // Comparison is exact and case-sensitive. Deserialization has no OperationType mapping
            // here and also yields None.
            if (operation == StringBuilding)
            {
                return OperationType.StringBuilding;
            }

            if (operation == CollectionIndex)
            {
                return OperationType.CollectionIndex;
            }

            return OperationType.None;
        }

        /// <summary>
        /// Gets the string representation of an operation
        /// </summary>
        /// <param name="type">an <see cref="OperationType"/></param>
        /// <returns>string</returns>
        public static string GetOperationTypeAsString(OperationType type)
        {
            switch (type)
            {
                case OperationType.StringBuilding:
                    return StringBuilding;
                case OperationType.CollectionIndex:
                    return CollectionIndex;
                default:
                    // None and unmapped types give an empty string, never null.
                    return string.Empty;
            }
        }
    }
}
