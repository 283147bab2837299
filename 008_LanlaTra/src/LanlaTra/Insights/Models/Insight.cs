/*
 * Envelope that pairs an insight type with its payload object.
 */
using System;

namespace LanlaTra.Insights.Models
{
    public class Insight
    {
        public InsightType Type { get; set; }
        public object Data { get; set; }
    }
}
