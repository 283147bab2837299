/*
 * Disposable tracker exposing an integer version for the current configuration.
 */
using System;

namespace DalteNo.Configurations
{
    public interface IConfigurationChangeTracker : IDisposable
    {
        int CurrentVersion { get; }
    }
}
