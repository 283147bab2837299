/*
 * Creates scopes as child lifetime scopes of the Autofac container, and each IScope resolves
 * services through its own child scope rather than the root container.
 */
using Autofac;

namespace LanlaTra.Autofac
{
    public class ScopeFactory : IScopeFactory
    {
        private readonly IContainer _container;

        public ScopeFactory(IContainer container)
        {
            _container = container;
        }

        public IScope Create(object key = null)
        {
            var childLifetimeScope = _container.BeginLifetimeScope();
            return new Scope(childLifetimeScope);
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
                return _lifetime.Resolve<T>();
            }
        }
    }
}
