namespace LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Constructs
{
    /// <summary>
    /// A tracked column written by a SQL command
    /// </summary>
    /// <param name="ColumnName">The column name</param>
    /// <param name="ColumnIndex">The column number, as it appears in the command</param>
    /// <param name="TableName">The table name this column is a part of</param>
    /// <param name="TableSchema">The schema of the table</param>
    public record WriteColumnReference(string ColumnName, int ColumnIndex, string TableName, string TableSchema);
}
