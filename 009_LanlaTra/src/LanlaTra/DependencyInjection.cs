using DryIoc;
using System;

namespace LanlaTra
{
    public static class DependencyInjection
    {
        /// <summary>
        /// Read-only view of the same container; null until TelrarioHostBuilder has finished
        /// building it.
        /// </summary>
        public static IResolver Container => UnsealedContainer;

        private static IContainer _unsealedContainer = null;

        [Obsolete("UnsealedContainer should not be used for anything new, consider refactoring to allow for Composition Root.")]
        public static IContainer UnsealedContainer
        {
            get { return _unsealedContainer; }
            set { _unsealedContainer = value; }
        }
    }
}
