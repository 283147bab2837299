/*
 * Records one column read from a database and formats it as schema, table and column with its
 * index.
 */
using System;
using System.Linq;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    /// <summary>
    /// Represents a column read from the database
    /// </summary>
    public record AccessedValue(
        string Column,
        string Table,
        string Schema,
        int ColumnIndex,
        bool IsSplat)
    {
        public override string ToString()
        {
            // A null Schema prints as "<unknown>", e.g. "<unknown>.Users.Name (Index: 2)"; IsSplat
            // is left out of the text.
            return string.Format("{0}.{1}.{2} (Index: {3})", Schema ?? "<unknown>", Table, Column, ColumnIndex);
        }
    }
}
