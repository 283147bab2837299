using DalteNo.TeamServerMessages.Finding;

namespace DalteNo.Insights
{
    /// <summary>
    /// Write insights to some backing store using the given formatter.
    /// </summary>
    public interface IInsightsLogWriter
    {
        /// <summary>
        /// Write a <seealso cref="FindingDTM"/> to the underlying logged using an aggregated log format.
        /// </summary>
        /// <param name="finding"><see cref="FindingDTM"/> to write.</param>
        void LogFinding(FindingDTM finding);
    }
}
