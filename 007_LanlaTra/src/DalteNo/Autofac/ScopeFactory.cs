using Autofac;

namespace DalteNo.Autofac
{
    /// <sumary>
    /// Provides scopes based on the current container
    /// </sumary>
    public class ScopeFactory : IScopeFactory
    {
        /// <summary>
        /// Every scope is created from this root container, whichever scope the factory itself was
        /// resolved from.
        /// </summary>
        private readonly IContainer _container;

        /// <sumary>
        /// Constructs an instance of <see cref="ScopeFactory"/> initialized with the container containing
        /// all context specific services.
        /// </sumary>
        /// <param name="container">Container containing all context specific services.</param>
        public ScopeFactory(IContainer container)
        {
            _container = container;
        }

        /// <summary>
        /// Returns a resolution scope that is lifetime scoped and can be used to resolve instances in the
        /// context of the original container containing all context specific services as the root.
        /// </summary>
        /// <param name="key">Optional key, not used.</param>
        /// <returns>Autofac lifetime scope wrapped in IScope.</returns>
        public IScope Create(object key = null)
        {
            // The key is ignored, so every call returns a fresh, untagged child scope. The Scope
            // wrapper exposes no Dispose, so the lifetime scope and the disposables it tracks stay
            // alive until the root container is disposed.
            return new Scope(_container.BeginLifetimeScope());
        }

        private class Scope : IScope
        {
            private readonly ILifetimeScope _lifetime;

            public Scope(ILifetimeScope lifetime)
            {
                _lifetime = lifetime;
            }

            public T Resolve<T>()
            {
                // Instances registered per lifetime scope are shared within this wrapper;
                // instances registered as single instances come from the root.
                return _lifetime.Resolve<T>();
            }
        }
    }
}
