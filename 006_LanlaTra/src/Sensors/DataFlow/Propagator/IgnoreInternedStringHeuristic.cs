using System.Text.RegularExpressions;
using DalteNo.Policy.Dataflow;

namespace LanlaTra.Sensors.DataFlow.Propagator
{
  /// <summary>
  /// Checks if a destination string is likely an interned string.
  /// This will check for some string that probably are interned without having to call string.IsInterned, as that method can be expensive.
  /// Also, if the string is interned, propagation should not continue. See IgnoreInternedStrings before create condition check.
  /// </summary>
  public class IgnoreInternedStringHeuristic : IBeforeTraceLookupCondition
  {
    private static Regex _characterFromA_Z_Regex = new Regex("^[a-z][0-9]$", RegexOptions.Compiled);

    /// <summary>
    /// A return value that is non-string, null or empty always cancels; otherwise the intern
    /// heuristic decides.
    /// </summary>
    public bool ShouldCancelPropagation(ref DataFlowContext context, object target, DataPointer[] sources)
    {
      if (context.ReturnObject is string returnString)
      {
        if (!string.IsNullOrEmpty(returnString))
        {
          return DoesStringMatchInternHeuristic(returnString);
        }
      }

      return true;
    }

    /// <summary>
    /// Checks if a given string passes a heuristic for likely being an interned string.
    /// </summary>
    public static bool DoesStringMatchInternHeuristic(string s)
    {
      // Only strings of length 1 or 2 that are actually interned can match, e.g. " " or "a1"; "A1"
      // and "ab" do not.
      if (s.Length < 3)
      {
        var interned = string.IsInterned(s);

        if (interned != null)
        {
          if (s.Length == 1)
          {
            var c = s[0];
            if ((char.IsPunctuation(c) || char.IsWhiteSpace(c) || ('0' == c || '1' == c) || char.IsControl(c)))
              return true;
          }
          else if (s.Length == 2)
          {
            if (_characterFromA_Z_Regex.IsMatch(s))
              return true;
          }

          return false;
        }
      }

      return false;
    }
  }
}
