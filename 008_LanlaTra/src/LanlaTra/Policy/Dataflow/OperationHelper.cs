/*
 * Maps the policy XML 'operation' attribute to an OperationType and back, by exact, case-sensitive
 * string match.
 */
using DalteNo.Utilities;

namespace LanlaTra.Policy.Dataflow
{
	public static class OperationHelper
	{
		public const string Operation = "operation";
		public const string CollectionIndex = "collection-index";
		public const string Deserialization = "deserialization";
		private const string StringBuilding = "string-build";

		public static OperationType GetOperationFromXml(System.Xml.XmlNode node)
		{
			return GetOperationFromString(node.GetAttributeValue(Operation));
		}

		/// <summary>
		/// Only 'string-build' and 'collection-index' are recognised; any other value, including
		/// null, yields OperationType.None. GetOperationTypeAsString likewise returns an empty
		/// string for any other type.
		/// </summary>
		public static OperationType GetOperationFromString(string operation)
		{
			if (operation == StringBuilding)
				return OperationType.StringBuilding;
			if (operation == CollectionIndex)
				return OperationType.CollectionIndex;
			return OperationType.None;
		}

		public static string GetOperationTypeAsString(OperationType type)
		{
			switch (type)
			{
				case OperationType.StringBuilding:
					return StringBuilding;
				case OperationType.CollectionIndex:
					return CollectionIndex;
			}
			return string.Empty;
		}
	}
}
