using System;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss
{
    /// <summary>
    /// This is a value which is accessed from the database
    /// </summary>
    /// <param name="Column">The name of the column the value was stored in</param>
    /// <param name="Table">The name of the table the column belongs to</param>
    /// <param name="Schema">The name of the schema the table belongs to</param>
    /// <param name="ColumnIndex">The index within the row of accessed values of the position this column appeared in</param>
    /// <param name="IsSplat">If true, this column was included in an '*' selector</param>
    public record AccessedValue(string Column, string Table, string Schema, int ColumnIndex, bool IsSplat)
    {
        /// <inheritdoc />
        public override string ToString()
        {
            // Only Schema falls back to "<unknown>", so a null Table or Column shows as empty
            // text. IsSplat is left out, which means a column reached through '*' and one selected
            // by name print the same way.
            return $"{Schema ?? "<unknown>"}.{Table}.{Column} (Index: {ColumnIndex})";
        }
    }
}
