/*
 * Describes one column a write statement targets: its name, index, table and schema.
 */
namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs;

public record WriteColumnReference( string ColumnName , int ColumnIndex , string TableName , string TableSchema );
