/*
 * Cleans the stack of every event in a finding before reporting. Each event's frames are scanned
 * once: removable frames are collected by index, and kept frames have their page class names
 * rewritten in place. The event's Stack list is replaced by a filtered copy only when at least one
 * frame was removed. Otherwise the same list and frame objects stay, with any rewritten
 * signatures.
 */
using System.Collections.Generic;
using System.Text;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Http;

namespace LanlaTra.Product.Assess.Reporting.Mutators
{
    /// <summary>
    /// Drops frames whose signature is empty, is one of two placeholder names, or starts with
    /// "Telrario". In the frames it keeps, it rewrites "_aspx." page class names.
    /// </summary>
    public class StackFrameMutator : IVulnerabilityMutator
    {
        private const string Aspx = "_aspx.";
        private const char Underscore = '_';
        private const char Slash = '/';
        private const char Period = '.';

        public void Mutate(FindingDTM vulnerability, RequestData request, RequestActivity requestActivity)
        {
            if (vulnerability.Events.Count == 0)
                return;
            foreach (var evt in vulnerability.Events)
            {
                FixStackFrames(evt);
            }
        }

        private void FixStackFrames(EventDTM assessEvent)
        {
            var stackFrames = assessEvent.Stack;
            if (stackFrames.Count == 0)
                return;

            var framesToRemove = new List<int>();
            var count = 0;
            while (count < stackFrames.Count)
            {
                var stackFrameMessage = stackFrames[count];
                // Null and empty signatures are classed as removable here, so the else branch
                // never calls IndexOf on a null signature.
                var shouldBeRemoved = ShouldFrameBeRemoved(stackFrameMessage.Signature);

                if (shouldBeRemoved)
                {
                    framesToRemove.Add(count);
                }
                else
                {
                    // Fix the signature by replacing _aspx. with .aspx
                    var indexOfAspx = stackFrameMessage.Signature.IndexOf(Aspx, System.StringComparison.Ordinal);
                    // A match at index 0 is left alone, since there is no class text before the
                    // marker to rewrite.
                    if (indexOfAspx > 0)
                    {
                        stackFrameMessage.Signature = FixAspxFrameClass(stackFrameMessage.Signature, indexOfAspx);
                    }
                }

                count++;
            }

            if (framesToRemove.Count > 0)
            {
                assessEvent.Stack = RemoveFrames(stackFrames, framesToRemove);
            }
        }

        private bool ShouldFrameBeRemoved(string signature)
        {
            if (string.IsNullOrEmpty(signature))
                return true;
            if (signature == "unknown.lambda_method()")
                return true;
            if (signature == "unknown.null()")
                return true;

            return signature.StartsWith("Telrario", System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds a new list holding the frames whose index is not in framesToRemove, keeping their
        /// original order; the input list itself is not modified.
        /// </summary>
        private List<StackDTM> RemoveFrames(IReadOnlyList<StackDTM> stackFrames, ICollection<int> framesToRemove)
        {
            var modifiedEventStack = new List<StackDTM>();
            var count = 0;
            while (count < stackFrames.Count)
            {
                if (!framesToRemove.Contains(count))
                    modifiedEventStack.Add(stackFrames[count]);
                count++;
            }

            return modifiedEventStack;
        }

        /// <summary>
        /// Example: ASP.admin_default_aspx.Page_Load() has the marker at index 17. The underscore
        /// at 9 becomes a slash and the one at 17 a period, giving
        /// ASP.admin/default.aspx.Page_Load(). The underscore in Page_Load, which comes after the
        /// marker, is untouched.
        /// </summary>
        private static string FixAspxFrameClass(string frame, int indexOfAspx)
        {
            var classSB = new StringBuilder(frame);

            // Replace underscores before .aspx (_aspx.) with a slash
            classSB.Replace(Underscore, Slash, 0, indexOfAspx);

            // Replace the underscore of _aspx. with a period
            classSB.Replace(Underscore, Period, indexOfAspx, 1);

            return classSB.ToString();
        }
    }
}
