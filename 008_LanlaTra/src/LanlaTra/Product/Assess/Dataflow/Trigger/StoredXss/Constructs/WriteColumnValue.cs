/*
 * Holds one written value, placed by its row and column indices.
 */
namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs;

public record WriteColumnValue(
  string Value ,
  int RowIndex ,
  int ColumnIndex );
