using LanlaTra.Assess.DataFlow.Trigger.Sql.Exploitable;
using System;
using System.Collections.Generic;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss
{
    /// <summary>
    /// <para>
    /// Successful analysis outcome containing details about stored XSS-triggering values in a SQL query,
    /// and which columns SELECT statements are using to access that query.
    /// </para>
    /// 
    /// <para>You can create copies of this with the <c>with</c> operator.</para>
    /// </summary>
    public record SuccessfulStoredXssSqlAnalysisOutcome : StoredXssSqlAnalysisOutcome
    {
        /// <summary>
        /// Creates <see cref="SuccessfulStoredXssSqlAnalysisOutcome"/> with the given stored values, accessed values, and parse context.
        /// </summary>
        /// <param name="StoredValues"><see cref="StoredValues"/></param>
        /// <param name="AccessedValues"><see cref="AccessedValues"/></param>
        /// <param name="ParseContext"><see cref="ParseContext"/></param>
        public SuccessfulStoredXssSqlAnalysisOutcome(IReadOnlyCollection<StoredValue> StoredValues,
                                                     IReadOnlyCollection<AccessedValue> AccessedValues,
                                                     string ParseContext)
        {
            // The parameters share the property names, so the this. qualifier is needed; without
            // it each parameter would be assigned to itself and the property left unset. The
            // collections are kept by reference, not copied.
            this.StoredValues = StoredValues;
            this.AccessedValues = AccessedValues;
            this.ParseContext = ParseContext;
        }

        /// <summary>
        /// The init accessors let a with expression replace one property on the copy while the
        /// others carry over.
        /// </summary>
        public IReadOnlyCollection<StoredValue> StoredValues { get; init; }
        /// <summary>
        /// An entry with IsSplat true has ColumnIndex -1 and stands for every triggered value, not
        /// one column.
        /// </summary>
        public IReadOnlyCollection<AccessedValue> AccessedValues { get; init; }
        public string ParseContext { get; init; }

        /// <summary>
        /// This is not a positional record, so no Deconstruct is generated. This one keeps the
        /// constructor's parameter order, so deconstructing returns the values in the order they
        /// were passed.
        /// </summary>
        public void Deconstruct(out IReadOnlyCollection<StoredValue> StoredValues,
                                out IReadOnlyCollection<AccessedValue> AccessedValues,
                                out string ParseContext)
        {
            StoredValues = this.StoredValues;
            AccessedValues = this.AccessedValues;
            ParseContext = this.ParseContext;
        }
    }

    /// <summary>
    /// Represents a SQL query that has accessed some columns of stored, XSS-triggering data in a SQL database.
    /// </summary>
    /// <param name="Column">The name of the column accessed.</param>
    /// <param name="Table">The name of the table containing <see cref="Column"/>.</param>
    /// <param name="Schema">
    /// The schema of <see cref="Table"/>.
    /// Can be <see langword="null"/>, in which case "&lt;unknown&gt;" is used in its place.
    /// </param>
    /// <param name="ColumnIndex">
    /// The zero-based position of the accessed column.
    /// If <see cref="IsSplat"/> is <see langword="true"/>, will always be <c>-1</c>, 
    /// and the <see cref="SuccessfulStoredXssAnalysisOutcome.TriggeredValues"/>
    /// from the originating <see cref="StoredXssAnalysisOutcome"/> should be considered
    /// as-if they were all individually triggered by this access.
    /// </param>
    /// <param name="IsSplat">Whether or not this value was created because the SELECT clause used '*'.</param>
    public record AccessedValue(string Column, string Table, string? Schema, int ColumnIndex, bool IsSplat)
    {
        /// <summary>
        /// The schema, table and column of this <see cref="AccessedValue"/>, followed by its column index.
        /// </summary>
        public override string ToString() => $"{Schema ?? "<unknown>"}.{Table}.{Column} (Index: {ColumnIndex})";

    }
}
