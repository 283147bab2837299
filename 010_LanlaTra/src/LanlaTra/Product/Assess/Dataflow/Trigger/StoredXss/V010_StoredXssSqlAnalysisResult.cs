namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    /// <summary>
    /// A value found in an SQL value reflection.
    /// </summary>
    public record StoredValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StoredValue" /> record.
        /// </summary>
        /// <param name="Column">The column name.</param>
        /// <param name="Table">The table name.</param>
        /// <param name="Schema">The optional schema name.</param>
        /// <param name="Value">The value.</param>
        public StoredValue(string Column, string Table, string Schema, string Value)
        {
            // Schema is declared non-nullable here but the property is nullable; a null still
            // passes through and ToString prints "<unknown>" for it. Nothing is checked or
            // trimmed, so record equality matches names exactly, including case.
            this.Column = Column;
            this.Table = Table;
            this.Schema = Schema;
            this.Value = Value;
        }

        /// <summary>
        /// Gets the name of the column in the table.
        /// </summary>
        public string Column { get; init; }

        /// <summary>
        /// Gets the table name.
        /// </summary>
        public string Table { get; init; }

        /// <summary>
        /// Gets the optional schema that the table is in.
        /// </summary>
        public string? Schema { get; init; }

        /// <summary>
        /// Gets the value.
        /// </summary>
        public string Value { get; init; }

        /// <inheritdoc />
        public override string ToString() => $"{Schema ?? "<unknown>"}.{Table}.{Column} (Value: {Value})";
    }

    /// <summary>
    /// A possible value to reflect.
    /// </summary>
    public record AccessedValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AccessedValue" /> record.
        /// </summary>
        /// <param name="Column">The name of the column the value is retrieved from.</param>
        /// <param name="Table">The name of the table the value is retrieved from.</param>
        /// <param name="Schema">The optional schema the table is in.</param>
        /// <param name="ColumnIndex">The column index in the SQL query.</param>
        /// <param name="IsSplat">Gets a value indicating whether the column was retrieved with <c>select *</c>.</param>
        public AccessedValue(string Column, string Table, string? Schema, int ColumnIndex, bool IsSplat)
        {
            // Values are taken as given without range checks, so ColumnIndex may be any int.
            // Equality covers all five members, so the same column reached once by name and once
            // through select * gives two unequal records. ToString leaves out IsSplat, so two such
            // records can print identically.
            this.Column = Column;
            this.Table = Table;
            this.Schema = Schema;
            this.ColumnIndex = ColumnIndex;
            this.IsSplat = IsSplat;
        }

        /// <summary>
        /// Gets the name of the column the value is retrieved from.
        /// </summary>
        public string Column { get; init; }

        /// <summary>
        /// Gets the name of the table the value is retrieved from.
        /// </summary>
        public string Table { get; init; }

        /// <summary>
        /// Gets the optional schema the table is in.
        /// </summary>
        public string? Schema { get; init; }

        /// <summary>
        /// Gets the column index in the SQL query.
        /// </summary>
        public int ColumnIndex { get; init; }

        /// <summary>
        /// Gets a value indicating whether the column was retrieved with <c>select *</c>.
        /// </summary>
        public bool IsSplat { get; init; }

        /// <inheritdoc />
        public override string ToString() => $"{Schema ?? "<unknown>"}.{Table}.{Column} (Index: {ColumnIndex})";
    }
}
