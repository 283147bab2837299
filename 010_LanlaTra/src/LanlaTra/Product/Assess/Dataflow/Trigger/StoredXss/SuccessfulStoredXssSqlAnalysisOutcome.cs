using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    /// <summary>
    /// Successful SQL analysis outcome.
    /// </summary>
    public record SuccessfulStoredXssSqlAnalysisOutcome :
        StoredXssSqlAnalysisOutcome
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SuccessfulStoredXssSqlAnalysisOutcome" /> record.
        /// </summary>
        /// <param name="StoredValues">The values put into the table and the preparation status.</param>
        /// <param name="AccessedValues">The possible reflected values.</param>
        /// <param name="ParseContext">The parse context of the query.</param>
        public SuccessfulStoredXssSqlAnalysisOutcome(IReadOnlyCollection<StoredValue> StoredValues, IReadOnlyCollection<AccessedValue> AccessedValues, string ParseContext)
        {
            // Collections are stored as given, with no null check and no copy. Record equality
            // compares them by reference, so two outcomes holding equal items in different
            // collection instances are not equal.
            this.StoredValues = StoredValues;
            this.AccessedValues = AccessedValues;
            this.ParseContext = ParseContext;
        }

        /// <summary>
        /// The values put into the table and the preparation status.
        /// </summary>
        public IReadOnlyCollection<StoredValue> StoredValues { get; init; }

        /// <summary>
        /// The possible reflected values.
        /// </summary>
        public IReadOnlyCollection<AccessedValue> AccessedValues { get; init; }

        /// <summary>
        /// The parse context of the query.
        /// </summary>
        public string ParseContext { get; init; }
    }
}
