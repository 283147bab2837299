using System;
using System.Collections.Concurrent;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss
{
    /// <summary>
    /// An Sql Table.Column that has been accessed/selected during an http request.
    /// </summary>
    /// <param name="ColumnIndex">The column index. (zero based)</param>
    /// <param name="IsSplat">Is columnIndex = -1</param>
    public record AccessedValue(
        string Column,
        string Table,
        string Schema,
        int ColumnIndex,
        bool IsSplat)
    {
        /// <summary>
        /// Prints the dotted column path with its index but leaves out IsSplat, so two values
        /// differing only in that flag print the same text. A null schema shows as
        /// "&lt;unknown&gt;", e.g. "&lt;unknown&gt;.Users.Name (Index: 2)".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}.{1}.{2} (Index: {3})", Schema ?? "<unknown>", Table, Column, ColumnIndex);
        }
    }
}
