/*
 * Each Create call opens a new Autofac lifetime scope on the shared container and returns it
 * wrapped in a Scope that exposes only Resolve; the key argument is not used.
 */
using Autofac;
using DalteNo.Autofac;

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
            var lifeTimeScope = _container.BeginLifetimeScope();
            return new Scope(lifeTimeScope);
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
