using System;
using DryIoc;

namespace LanlaTra
{
    public static class DependencyInjection
    {
        /// <summary>
        /// Read-only view of the container published by TelrarioHostBuilder; it stays null until
        /// that runs.
        /// </summary>
        public static IResolver Container => UnsealedContainer;

        [Obsolete(
            "UnsealedContainer should not be used for anything new, consider refactoring to allow for Composition Root.")]
        public static IContainer UnsealedContainer { get; set; }
    }
}
