using System;
using System.Collections.Generic;

namespace LanlaTra.Diagnostics.Features
{
    public partial class CompositionFeature
    {
        public partial class Library
        {
            /// <summary>
            /// A library as first observed: no classes or module paths until Update merges them.
            /// </summary>
            public Library(string friendlyName, string version, int totalDiscoveredClasses)
            {
                _lock = new object();
                FriendlyName = friendlyName;
                Version = version;
                TotalDiscoveredClasses = totalDiscoveredClasses;
                ObservedClasses = Array.Empty<string>();
                ModulePaths = Array.Empty<string>();
            }
        }
    }
}
