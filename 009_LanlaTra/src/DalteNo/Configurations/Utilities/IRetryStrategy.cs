/*
 * Retry policy contract whose NextRetry method returns an enumerable sequence of integers for
 * callers to iterate.
 */
using DalteNo.Configurations.Internals;
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueConverters;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace DalteNo.Configurations.Utilities
{
    public interface IRetryStrategy
    {
        IEnumerable<int> NextRetry();
    }
}
