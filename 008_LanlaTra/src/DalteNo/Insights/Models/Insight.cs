using System;

namespace DalteNo.Insights.Models
{
    /// <summary>
    /// An insight about an event or a number of events that had taken place recently within the traced application.
    /// The insights are sent with the next rule evaluation event after they are generated.
    /// </summary>
    public class Insight
    {
        /// <summary>
        /// The type of insight, mostly determines what you can expect in <see cref="Data"/>.
        /// </summary>
        public InsightType Type { get; set; }

        /// <summary>
        /// The data of the insight. The type changes depending on the insight type.
        /// </summary>
        public object Data { get; set; }
    }
}
