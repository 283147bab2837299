using System.Collections.Generic;
using System.Diagnostics;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// Turns the frames of a stack trace into the strings or elements the server is sent.
    /// </summary>
    public interface IStackFrameResolver
    {
        IReadOnlyList<string> ResolveStackFrames(StackTrace stackTrace);

        IReadOnlyList<ProtectionRuleSampleStackTraceElement> ResolveProtectStackFrames(StackTrace stackTrace);

        int CacheSize { get; }

        int ProtectCacheSize { get; }
    }
}
