using Autofac;
using System;

namespace LanlaTra
{
    /// <summary>
    /// Setting Container replaces the whole dependency container for every caller.
    /// </summary>
    public static class DependencyInjection
    {
        /// <summary>
        /// Exposes direct access to the backing dependency container.
        /// This should only be used when necessary to enable testing.
        /// </summary>
        [Obsolete("Container should only be used for testing.")]
        public static IContainer Container { get; set; }
    }
}
