/*
 * Derives the tag ranges of a StringBuilder after a Replace call from the tag ranges of its
 * earlier content and of the replacement text. The two-argument form goes straight to
 * TagRanges.ReplaceString. The four-argument form, with index and count, is split into an
 * untouched prefix, a replaced middle and an untouched tail, and each piece is placed at its
 * position in the new text. Any other argument count returns empty ranges.
 */
namespace LanlaTra.Sensors.Model.TagCommands
{
    using System.Linq;
    using System.Text;
    using Telrario.Agent.AssessmentLogging.Collector;
    using DalteNo.Assess;
    using DalteNo.Policy;
    using DalteNo.Reporting.ApiMessages;
    using DalteNo.Responses;
    using DalteNo.Service;
    using LanlaTra.Sensors.DataFlow;
    using LanlaTra.Sensors.Inventory;
    using LanlaTra.Sensors.Model;
    using LanlaTra.Model.Trace;

    public static class Propagation
    {
        public static TagRanges StringBuilderReplaceTagCommand(object thisObject, TagRanges thisObjectTagRanges,
            object[] paramArray, TagRanges replacementStringTagRanges, string originalString)
        {
            var resultTagRanges = new TagRanges();

            // Null old or new values are treated as empty strings, and paramArray must hold at
            // least these two elements.
            string oldValue = paramArray[0] != null ? paramArray[0].ToString() : string.Empty;
            string newValue = paramArray[1] != null ? paramArray[1].ToString() : string.Empty;

            if (paramArray.Length == 2)
            {
                //Take care of the simple replace cases. (lacks index and count)
                resultTagRanges.ReplaceString(thisObjectTagRanges, originalString, oldValue, newValue, replacementStringTagRanges);
            }
            else if (paramArray.Length == 4)
            {
                //Handle replace case with index and count
                int indxIndex = (int)paramArray[2];
                int indxCount = (int)paramArray[3];
                // A range that covers the whole string, such as index 0 and count 10 on a
                // 10-character string, is handled the same as the simple replace.
                if (indxIndex == 0 && indxCount == originalString.Length)
                {
                    resultTagRanges.ReplaceString(thisObjectTagRanges, originalString, oldValue, newValue, replacementStringTagRanges);
                }
                else
                {
                    //1. Add all tag ranges for this object from 0 to index-1
                    resultTagRanges.Subset(thisObjectTagRanges, 0, indxIndex - 1);
                    var thisObjectTagRangesSubset = new TagRanges();
                    thisObjectTagRangesSubset.Subset(thisObjectTagRanges, indxIndex, indxCount);

                    //2. Call a standard propagation from "index" to "index+count"
                    var subsetResult = new TagRanges();
                    // The middle piece is worked out as if its substring were a standalone string,
                    // and is then shifted right by index so it sits after the prefix.
                    subsetResult.ReplaceString(thisObjectTagRangesSubset, originalString.Substring(indxIndex, indxCount),
                        oldValue, newValue, replacementStringTagRanges);

                    resultTagRanges.AddAndShiftTagRangeRight(subsetResult, indxIndex);

                    int otherStringLength = originalString.Length;

                    //3. Add all tag ranges for this object from index+count to length-1
                    int insertLength = (thisObject as StringBuilder).Length;
                    var thisObjectTagRangesTmp = new TagRanges();
                    thisObjectTagRangesTmp.Subset(thisObjectTagRanges, (indxIndex + indxCount), otherStringLength - 1);
                    // The shift places the tail where it starts in the new text. With original
                    // length 10, index 2, count 5 and a current builder length of 12, the
                    // 3-character tail shifts by 12 - 3 = 9.
                    int otherSuffixShift = insertLength - (otherStringLength - indxIndex - indxCount);
                    resultTagRanges.AddAndShiftTagRangeRight(thisObjectTagRangesTmp, otherSuffixShift);
                }
            }


            return resultTagRanges;
        }
    }
}
