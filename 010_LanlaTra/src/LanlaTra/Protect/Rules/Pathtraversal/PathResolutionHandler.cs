using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Protect.MethodEventHandlers;
using LanlaTra.Protect.Rules;

namespace LanlaTra.Protect.Rules.Pathtraversal {
  /// <summary>
  /// This type is responsible for emitting resolved file paths that
  /// can be evaluated for path traversal attack.
  /// </summary>
  public class PathResolutionHandler : IProtectAfterEventHandler {

    /// <summary>
    /// References the rule passed during construction.
    /// </summary>
    private readonly IPathTraversalInputTracingProtectRule _rule;

    /// <summary>
    /// Initializes a new instance of the PathResolutionHandler class.
    /// </summary>
    /// <param name="rule">
    /// Rule containing a protection mode and methods for handling
    /// resolved paths.
    /// </param>
    public PathResolutionHandler(IPathTraversalInputTracingProtectRule rule) {
      _rule = rule;
    }

    public void HandleEvent(object thisObject, object[] parameters, object retObject) {
      // Resolved paths reach the rule only in monitoring mode; in every other mode the event is
      // dropped here.
      if (_rule.Mode != ProtectionMode.MONITORING) {
        return;
      }

      // An empty argument array returns before indexing, so the first argument is never read out
      // of range.
      if (parameters.Length < 1) {
        return;
      }

      // The first argument is taken as the raw input and the return value as the resolved path; a
      // null, empty or non-string value on either side skips the rule.
      var input = parameters[0] as string;
      if (string.IsNullOrEmpty(input) ) {
        return;
      }

      var output = retObject as string;
      if (string.IsNullOrEmpty(output) ) {
        return;
      }

      _rule.OnResolvedPath(input, output);
    }
  }
}
