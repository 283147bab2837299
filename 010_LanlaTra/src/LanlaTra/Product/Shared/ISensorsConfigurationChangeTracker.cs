/*
 * Disposable tracker started with the server feature config and the app creation settings.
 */
using System;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;

namespace LanlaTra.Product.Shared
{
    public interface ISensorsConfigurationChangeTracker : IDisposable
    {
        void Start(ServerFeatureConfig featureConfig, AppCreationSettings appCreationSettings);
    }
}
