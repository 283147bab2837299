/*
 * Holds one static DryIoc container; Container returns that same object typed as IResolver, while
 * the settable UnsealedContainer exposes it as IContainer.
 */
using DryIoc;

namespace LanlaTra
{
    public static class DependencyInjection
    {
        public static IResolver Container
        {
            get => UnsealedContainer;
        }

        [System.Obsolete("UnsealedContainer should not be used for anything new, consider refactoring to allow for Composition Root.")]
        public static IContainer UnsealedContainer { get; set; } = new Container();
    }
}
