using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;

namespace LanlaTra.Protect.VirtualPatches
{
  /// <summary>
  /// Class holding conditions to be matched (headers, urls, parameters).
  /// They will be removed upon matching. This provides a convenient api to check
  /// whether we have all matches.
  /// </summary>
  public class ConditionMatchingProgress
  {
    private readonly List<VirtualPatchCondition> remainingConditions;

    /// <summary>
    /// Headers, URLs and parameters go into one list, so matching order across kinds is not
    /// tracked. A patch with no conditions starts with HasMoreConditions already false.
    /// </summary>
    public ConditionMatchingProgress(VirtualPatch patch)
    {
      remainingConditions = new List<VirtualPatchCondition>();
      if (patch.Headers?.Count > 0)
      {
        remainingConditions.AddRange(patch.Headers);
      }

      if (patch.Urls?.Count > 0)
      {
        remainingConditions.AddRange(patch.Urls);
      }

      if (patch.Parameters?.Count > 0)
      {
        remainingConditions.AddRange(patch.Parameters);
      }
    }

    public bool HasMoreConditions => remainingConditions.Count > 0;

    /// <summary>
    /// Removes only the first equal entry, so a condition listed twice must be matched twice.
    /// </summary>
    public void RemoveCondition(VirtualPatchCondition condition)
    {
      remainingConditions.Remove(condition);
    }
  }
}
