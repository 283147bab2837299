using System.Collections.Generic;
using LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Constructs;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Dialects.TSql
{
	partial class UpdateStatementListener
	{
		/// <summary>
		/// Defines a context container for an UPDATE statement being processed repeatedly as each element of the statement is discovered
		/// </summary>
		private class UpdateStatementContext
		{
			/// <param name="tableName">The resolved table name for the UPDATE statement</param>
			/// <param name="tableSchema">The resolved table schema for the UPDATE statement</param>
			public UpdateStatementContext(string tableName, string tableSchema)
			{
				TableName   = tableName;
				TableSchema = tableSchema;
			}

			public string TableName   { get; }
			public string TableSchema { get; }

			/// <summary>
			/// HashSet drops entries equal to one already present. Each element gets its own
			/// ordinal, so repeated column names still stay distinct.
			/// </summary>
			public ICollection<WriteColumnReference> Columns { get; } = new HashSet<WriteColumnReference>();
			public ICollection<WriteColumnValue>     Values  { get; } = new HashSet<WriteColumnValue>();
		}
	}
}
