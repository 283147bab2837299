/*
 * Maps the policy's "operation" attribute text to OperationType values and back.
 * GetOperationFromXml reads the attribute and hands it to GetOperationFromString for an exact,
 * case-sensitive match. ToXAttribute and GetOperationTypeAsString run the reverse mapping with the
 * same constant strings, so rules written out can be read in again unchanged.
 */
using System.Xml;
using System.Xml.Linq;
using DalteNo.Model;
using DalteNo.Utilities;

namespace LanlaTra.Policy.Dataflow
{
    /// <summary>
    /// Contains operation-specific behavior lists.
    /// </summary>
    public static class OperationHelper
    {
        /// <summary>
        /// The same attribute name is used for reading and writing, which keeps the two directions
        /// in step.
        /// </summary>
        public const string Operation = "operation";

        private const string StringBuilding = "string-build";
        /// <summary>
        /// Public, unlike the other operation strings, so it can be referenced outside this class.
        /// </summary>
        public const string CollectionIndex = "collection-index";
        private const string StructDataflow = "struct-dataflow";
        private const string StructDataflowStorePin = "struct-dataflow-store-pin";
        private const string WrappedTask = "wrapped-task";

        public static OperationType GetOperationFromXml( System.Xml.XmlNode node )
        {
            string value = XmlUtils.GetAttributeValue( node, Operation );
            return GetOperationFromString( value );
        }

        public static OperationType GetOperationFromString( string operation )
        {
            switch( operation )
            {
                case StringBuilding:
                    return OperationType.StringBuilding;
                case CollectionIndex:
                    return OperationType.CollectionIndex;
                case StructDataflow:
                    return OperationType.StructDataflow;
                case StructDataflowStorePin:
                    return OperationType.StructDataflowStorePin;
                case WrappedTask:
                    return OperationType.WrappedTask;
                // A missing, unknown or differently cased value becomes None rather than raising
                // an error.
                default:
                    return OperationType.None;
            }
        }

        public static XAttribute ToXAttribute( OperationType type )
        {

            string str = GetOperationTypeAsString( type );

            // None, or any unmapped type, maps to an empty string. No attribute is built then, and
            // callers get null so they can leave it out.
            if( !string.IsNullOrEmpty( str ) )
            {
                return new XAttribute( OperationHelper.Operation, str );
            }

            return null;
        }

        public static string GetOperationTypeAsString( OperationType type )
        {
            switch( type )
            {
                case OperationType.StringBuilding:
                    return StringBuilding;
                case OperationType.CollectionIndex:
                    return CollectionIndex;
                case OperationType.StructDataflow:
                    return StructDataflow;
                case OperationType.StructDataflowStorePin:
                    return StructDataflowStorePin;
                case OperationType.WrappedTask:
                    return WrappedTask;
                default:
                    return string.Empty;
            }

        }
    }
}
