/*
 * Exposes configuration issues as a read-only collection of strings.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace LanlaTra.Diagnostics
{
    public interface IConfigIssueCache
    {
        IReadOnlyCollection<string> GetConfigIssues();
    }
}
