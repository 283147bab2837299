/*
 * Holds the value providers sorted by their Order, lowest first, and returns that fixed list to
 * callers. It also logs the resulting order at trace level.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations.Internals.ValueProviders;
using DalteNo.Logs;
using NLog;

namespace DalteNo.Configurations.Internals
{
    public class ValueProvidersContainer : IValueProvidersContainer
    {
        private readonly IReadOnlyList<IValueProvider> _providers;
        private static readonly ILogger Logger = NLogManager.CreateLogger("ValueProvidersContainer");

        public ValueProvidersContainer(IEnumerable<IValueProvider> providers)
        {
            // OrderBy is stable, so providers with equal Order keep the order they were passed in.
            _providers = providers.OrderBy(x => x.Order).ToList();

            Logger.Trace(() =>
            {
                // Each name prints as "Name[Metadata]" when metadata is present, otherwise as the
                // name alone, or an empty string when the name is null.
                var friendlyNames = _providers.Select(p => p.FriendlyMetadata != null ? $"{p.FriendlyName}[{p.FriendlyMetadata}]" : $"{p.FriendlyName ?? ""}");

                return $"Configuration IValueProviders: {string.Join(",", friendlyNames)}";
            });
        }

        public IReadOnlyList<IValueProvider> GetOrderedProviders()
        {
            return _providers;
        }
    }
}
