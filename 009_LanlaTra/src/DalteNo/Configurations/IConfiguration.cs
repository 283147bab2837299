/*
 * Reads typed configuration values by key, either alone or with server features and app creation
 * settings. It also lists the known keys and exposes a ConfigChanged event.
 */
using System;
using System.Collections.Generic;

namespace DalteNo.Configurations
{
    public interface IConfiguration
    {
        T GetValue<T>(string key, TeamServerMessages.Features features, TeamServerMessages.AppCreationSettings appSettings);
        T GetValue<T>(string key);
        IEnumerable<string> GetKeys();
        event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;
    }
}
