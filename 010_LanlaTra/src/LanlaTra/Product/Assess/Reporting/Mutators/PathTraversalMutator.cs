/*
 * Strips every event whose signature is exactly Path.CheckInvalidPathChars(String, Boolean) from
 * findings with the rule id "path-traversal" and leaves findings with any other rule untouched.
 * Mutate checks the rule, collects the indexes of matching events in one pass, and rebuilds the
 * event list only when at least one index was found. RemoveEvents keeps the order of the remaining
 * events.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Http;

namespace LanlaTra.Product.Assess.Reporting.Mutators
{
    public class PathTraversalMutator : IVulnerabilityMutator
    {
        public void Mutate(FindingDTM vulnerability, RequestData request, RequestActivity requestActivity)
        {
            var isPathTraversal = vulnerability.RuleId == "path-traversal";

            if (!isPathTraversal)
            {
                return;
            }

            var eventsIndexesToRemove = FindCheckInvalidPathCharsEvents(vulnerability);

            if (eventsIndexesToRemove.Count > 0)
            {
                RemoveEvents(vulnerability, eventsIndexesToRemove);
            }
        }

        /// <summary>
        /// Find all Path.CheckInvalidPathChars() events. The call can be nested and can occur more than once.
        /// https://social.msdn.microsoft.com/Forums/en-US/7f7d8a67-4938-4dda-a0cf-4f8ea28711b0/systemiopathcheckinvalidpathchars-method?forum=csharpgeneral
        /// </summary>
        private static List<int> FindCheckInvalidPathCharsEvents(FindingDTM vulnerability)
        {
            var checkInvalidPathCharsEventsIndexes = new List<int>();
            // Indexes are added in ascending order, and events with a null Signature are skipped
            // rather than compared.
            for (var i = 0; i < vulnerability.Events.Count; i += 1)
            {
                var signature = vulnerability.Events[i].Signature;

                if (signature is null)
                {
                    continue;
                }
                
                // Exact string comparison, so other overloads or spellings of this method are not
                // removed.
                if (signature.Signature == "void System.IO.Path.CheckInvalidPathChars(System.String,System.Boolean)")
                {
                    checkInvalidPathCharsEventsIndexes.Add(i);
                }
            }

            return checkInvalidPathCharsEventsIndexes;
        }
        
        private void RemoveEvents(FindingDTM vulnerability, List<int> eventsToRemove)
        {
            var newEvents = new List<EventDTM>();

            // Example: with events 0 to 4 and indexes {1, 3}, the new list holds events 0, 2 and 4
            // in that order.
            for (int ii = 0; ii < vulnerability.Events.Count; ii += 1)
            {
                if (!eventsToRemove.Contains(ii))
                {
                    newEvents.Add(vulnerability.Events[ii]);
                }
            }

            // A new list replaces the old one, so any reference taken earlier to the old list
            // still holds all events.
            vulnerability.Events = newEvents;
        }
    }
}
