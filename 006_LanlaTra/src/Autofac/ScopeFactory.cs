/*
 * Wraps the Autofac container so that each created scope resolves services from its own new
 * lifetime scope.
 */
using global::Autofac;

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
			// The key argument is not passed on, so every call gets a new, unnamed lifetime scope.
			var lifetime = _container.BeginLifetimeScope();
			return new Scope(lifetime);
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
