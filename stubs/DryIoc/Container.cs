// A small replacement for the DryIoc container, written for this project because DryIoc is not
// served. It has only the members the project calls (written from the call sites): registration
// with singleton/transient reuse, keys, conditions and replace/append, constructor injection
// (the constructor with the most resolvable parameters wins), resolve-many, the IEnumerable<T>/
// IList<T>/T[]/Func<T>/Lazy<T> wrappers, open generic and wrapper registrations, concrete-type
// dynamic registration and unknown service resolvers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DryIoc
{
    public interface IRegistrator
    {
        void Register(Factory factory, Type serviceType, object serviceKey, IfAlreadyRegistered? ifAlreadyRegistered, bool isStaticallyChecked);

        bool IsRegistered(Type serviceType, object serviceKey);

        IEnumerable<ServiceRegistrationInfo> GetServiceRegistrations();
    }

    public interface IResolver
    {
        object Resolve(Type serviceType, IfUnresolved ifUnresolved);

        IEnumerable<object> ResolveMany(Type serviceType, Type requiredServiceType);
    }

    public interface IResolverContext : IResolver
    {
    }

    public interface IContainer : IRegistrator, IResolverContext, IDisposable
    {
        Rules Rules { get; }

        IContainer With(Func<Rules, Rules> configure);

        IContainer WithNoMoreRegistrationAllowed();

        Factory GetServiceFactoryOrDefault(Request request);
    }

    /// <summary>What is being resolved, handed to setup conditions and unknown service resolvers.</summary>
    public sealed class Request
    {
        internal Request(IContainer container, Type serviceType, object serviceKey)
        {
            Container = container;
            ServiceType = serviceType;
            ServiceKey = serviceKey;
        }

        public IContainer Container { get; }

        public Type ServiceType { get; }

        public object ServiceKey { get; }
    }

    public sealed class ServiceRegistrationInfo
    {
        internal ServiceRegistrationInfo(Type serviceType, object serviceKey, Factory factory)
        {
            ServiceType = serviceType;
            OptionalServiceKey = serviceKey;
            Factory = factory;
        }

        public Type ServiceType { get; }

        public object OptionalServiceKey { get; }

        public Factory Factory { get; }

        public Type ImplementationType => Factory.ImplementationType;
    }

    public sealed class Container : IContainer
    {
        private static readonly Type[] CollectionTypes =
        {
            typeof(IEnumerable<>), typeof(IList<>), typeof(ICollection<>), typeof(IReadOnlyList<>), typeof(IReadOnlyCollection<>)
        };

        private static readonly Type[] SelfTypes =
        {
            typeof(IResolver), typeof(IResolverContext), typeof(IContainer), typeof(IRegistrator), typeof(Container)
        };

        [ThreadStatic]
        private static HashSet<Type> typesBeingChecked;

        private readonly Registry registry;
        private readonly bool noMoreRegistrations;

        public Container()
            : this(Rules.Default, new Registry(), false)
        {
        }

        private Container(Rules rules, Registry registry, bool noMoreRegistrations)
        {
            Rules = rules;
            this.registry = registry;
            this.noMoreRegistrations = noMoreRegistrations;
        }

        public Rules Rules { get; }

        /// <summary>A new container with other rules that shares this one's registrations and singletons.</summary>
        public IContainer With(Func<Rules, Rules> configure)
        {
            return new Container(configure(Rules), registry, noMoreRegistrations);
        }

        public IContainer WithNoMoreRegistrationAllowed()
        {
            return new Container(Rules, registry, true);
        }

        public void Register(Factory factory, Type serviceType, object serviceKey, IfAlreadyRegistered? ifAlreadyRegistered, bool isStaticallyChecked)
        {
            if (noMoreRegistrations)
            {
                throw new InvalidOperationException($"Unable to register {serviceType}: no more registrations are allowed in this container.");
            }
            ThrowIfInvalid(factory, serviceType);

            var policy = ifAlreadyRegistered ?? IfAlreadyRegistered.AppendNotKeyed;
            lock (registry.Sync)
            {
                if (!registry.Services.TryGetValue(serviceType, out var entries))
                {
                    registry.Services[serviceType] = entries = new List<ServiceRegistrationInfo>();
                }
                var same = entries.Where(e => Equals(e.OptionalServiceKey, serviceKey)).ToList();
                if (same.Count != 0)
                {
                    if (policy == IfAlreadyRegistered.Keep
                        || (policy == IfAlreadyRegistered.AppendNewImplementation && factory.ImplementationType != null
                            && same.Any(e => e.ImplementationType == factory.ImplementationType)))
                    {
                        return;
                    }
                    if (policy == IfAlreadyRegistered.Replace)
                    {
                        entries.RemoveAll(same.Contains);
                    }
                    else if (policy == IfAlreadyRegistered.Throw || serviceKey != null)
                    {
                        throw new InvalidOperationException($"Service {serviceType} with key '{serviceKey}' is already registered.");
                    }
                }
                entries.Add(new ServiceRegistrationInfo(serviceType, serviceKey, factory));
            }
        }

        public bool IsRegistered(Type serviceType, object serviceKey)
        {
            return GetEntries(serviceType).Any(e => serviceKey == null || Equals(e.OptionalServiceKey, serviceKey));
        }

        public IEnumerable<ServiceRegistrationInfo> GetServiceRegistrations()
        {
            lock (registry.Sync)
            {
                return registry.Services.Values.SelectMany(e => e).ToList();
            }
        }

        /// <summary>The registered factory for the request's service, or null (no wrappers or dynamic registrations).</summary>
        public Factory GetServiceFactoryOrDefault(Request request)
        {
            return FindRegistered(request.Container ?? this, request.ServiceType, request.ServiceKey);
        }

        public object Resolve(Type serviceType, IfUnresolved ifUnresolved)
        {
            return Resolve(serviceType, null, ifUnresolved);
        }

        public IEnumerable<object> ResolveMany(Type serviceType, Type requiredServiceType)
        {
            ThrowIfDisposed();
            var target = requiredServiceType ?? serviceType;
            if (target.IsGenericType && !target.IsGenericTypeDefinition)
            {
                // A wrapper yields one wrapper instance around each registered service it wraps.
                var wrapper = GetEntries(target.GetGenericTypeDefinition()).FirstOrDefault(e => e.Factory.Setup.IsWrapper);
                var closed = (wrapper?.Factory as ReflectionFactory)?.Close(target);
                if (closed != null)
                {
                    var wrappedType = target.GetGenericArguments()[0];
                    return ResolveMany(wrappedType, null)
                        .Select(inner => closed.Construct(this, wrappedType, inner))
                        .ToArray();
                }
            }
            return Candidates(this, target, null, true)
                .Select(f => f.GetOrCreate(this, new Request(this, target, null)))
                .ToArray();
        }

        public void Dispose()
        {
            List<IDisposable> disposables;
            lock (registry.Sync)
            {
                if (registry.IsDisposed)
                {
                    return;
                }
                registry.IsDisposed = true;
                disposables = registry.Disposables.ToList();
                registry.Disposables.Clear();
            }
            for (var i = disposables.Count - 1; i >= 0; i--)
            {
                disposables[i].Dispose();
            }
        }

        internal object Resolve(Type serviceType, object serviceKey, IfUnresolved ifUnresolved)
        {
            ThrowIfDisposed();
            var factory = FindFactory(serviceType, serviceKey);
            if (factory == null)
            {
                if (ifUnresolved == IfUnresolved.Throw)
                {
                    throw new InvalidOperationException($"Unable to resolve {serviceType}" + (serviceKey == null ? "." : $" with key '{serviceKey}'."));
                }
                return null;
            }
            return factory.GetOrCreate(this, new Request(this, serviceType, serviceKey));
        }

        internal bool CanResolve(Type serviceType)
        {
            return FindFactory(serviceType, null) != null;
        }

        internal void TrackDisposable(IDisposable disposable)
        {
            lock (registry.Sync)
            {
                registry.Disposables.Add(disposable);
            }
        }

        private Factory FindFactory(Type serviceType, object serviceKey)
        {
            if (serviceKey == null && SelfTypes.Contains(serviceType))
            {
                return new DelegateFactory(context => context, null, null);
            }

            var factory = FindRegistered(this, serviceType, serviceKey);
            if (factory != null || serviceKey != null)
            {
                return factory;
            }

            var elementType = serviceType.IsArray ? serviceType.GetElementType()
                : serviceType.IsGenericType && CollectionTypes.Contains(serviceType.GetGenericTypeDefinition()) ? serviceType.GetGenericArguments()[0]
                : null;
            if (elementType != null)
            {
                return new DelegateFactory(context => ToArray(elementType, context.ResolveMany(elementType, null)), null, null);
            }
            if (serviceType.IsGenericType && (serviceType.GetGenericTypeDefinition() == typeof(Func<>) || serviceType.GetGenericTypeDefinition() == typeof(Lazy<>)))
            {
                var method = typeof(Container).GetMethod(serviceType.GetGenericTypeDefinition() == typeof(Func<>) ? nameof(MakeFunc) : nameof(MakeLazy), BindingFlags.NonPublic | BindingFlags.Static)
                    .MakeGenericMethod(serviceType.GetGenericArguments()[0]);
                return new DelegateFactory(context => method.Invoke(null, new object[] { context }), null, null);
            }

            foreach (var resolver in Rules.UnknownServiceResolvers)
            {
                factory = resolver(new Request(this, serviceType, null));
                if (factory != null)
                {
                    return factory;
                }
            }

            if (Rules.ConcreteTypeDynamicRegistrations && IsConcreteImplementation(serviceType))
            {
                factory = registry.DynamicFactories.GetOrAdd(serviceType, t => new ReflectionFactory(t));
                return HasResolvableConstructor((ReflectionFactory)factory) ? factory : null;
            }
            return null;
        }

        private Factory FindRegistered(IContainer requestContainer, Type serviceType, object serviceKey)
        {
            var found = Candidates(requestContainer, serviceType, serviceKey, false).ToList();
            if (found.Count > 1)
            {
                throw new InvalidOperationException($"Expecting a single registration of {serviceType} but found {found.Count}.");
            }
            return found.FirstOrDefault();
        }

        /// <summary>
        /// This container's factories of a service whose condition holds for a request from
        /// <paramref name="requestContainer"/>: the given key only, or every key when
        /// <paramref name="anyKey"/> is set; open generic registrations are closed for the type.
        /// </summary>
        private IEnumerable<Factory> Candidates(IContainer requestContainer, Type serviceType, object serviceKey, bool anyKey)
        {
            var request = new Request(requestContainer, serviceType, serviceKey);
            IEnumerable<ServiceRegistrationInfo> entries = GetEntries(serviceType);
            if (serviceType.IsGenericType && !serviceType.IsGenericTypeDefinition)
            {
                entries = entries.Concat(GetEntries(serviceType.GetGenericTypeDefinition()));
            }
            return entries
                .Where(e => anyKey || Equals(e.OptionalServiceKey, serviceKey))
                .Where(e => !(anyKey && e.Factory.Setup.IsWrapper))
                .Where(e => e.Factory.Setup.Condition == null || e.Factory.Setup.Condition(request))
                .Select(e => e.ServiceType == serviceType ? e.Factory : ((ReflectionFactory)e.Factory).Close(serviceType))
                .Where(f => f != null)
                .ToList();
        }

        internal bool HasResolvableConstructor(ReflectionFactory factory)
        {
            var checking = typesBeingChecked ?? (typesBeingChecked = new HashSet<Type>());
            if (!checking.Add(factory.ImplementationType))
            {
                return false;
            }
            try
            {
                return factory.SelectConstructor(this, null) != null;
            }
            finally
            {
                checking.Remove(factory.ImplementationType);
            }
        }

        private ServiceRegistrationInfo[] GetEntries(Type serviceType)
        {
            lock (registry.Sync)
            {
                return registry.Services.TryGetValue(serviceType, out var entries) ? entries.ToArray() : new ServiceRegistrationInfo[0];
            }
        }

        private void ThrowIfInvalid(Factory factory, Type serviceType)
        {
            var implementationType = factory.ImplementationType;
            if (implementationType == null)
            {
                return;
            }
            if (implementationType.IsGenericTypeDefinition
                ? !serviceType.IsGenericTypeDefinition
                : !serviceType.IsAssignableFrom(implementationType))
            {
                throw new InvalidOperationException($"Implementation {implementationType} does not fit service {serviceType}.");
            }
            if (factory.Reuse == Reuse.Transient && typeof(IDisposable).IsAssignableFrom(implementationType)
                && !factory.Setup.AllowDisposableTransient && Rules.ThrowOnRegisteringDisposableTransient)
            {
                throw new InvalidOperationException($"Registering disposable transient {implementationType}: the container will not dispose it. " +
                    "Use Setup.With(allowDisposableTransient: true) or Rules.WithoutThrowOnRegisteringDisposableTransient().");
            }
        }

        private void ThrowIfDisposed()
        {
            if (registry.IsDisposed)
            {
                throw new ObjectDisposedException(nameof(Container));
            }
        }

        private static bool IsConcreteImplementation(Type type)
        {
            return type.IsClass && !type.IsAbstract && !type.IsGenericTypeDefinition && !type.IsArray
                && type != typeof(string) && type != typeof(object) && !typeof(Delegate).IsAssignableFrom(type);
        }

        private static Array ToArray(Type elementType, IEnumerable<object> items)
        {
            var list = items.ToList();
            var array = Array.CreateInstance(elementType, list.Count);
            for (var i = 0; i < list.Count; i++)
            {
                array.SetValue(list[i], i);
            }
            return array;
        }

        private static Func<T> MakeFunc<T>(IResolverContext context)
        {
            return () => (T)context.Resolve(typeof(T), IfUnresolved.Throw);
        }

        private static Lazy<T> MakeLazy<T>(IResolverContext context)
        {
            return new Lazy<T>(() => (T)context.Resolve(typeof(T), IfUnresolved.Throw));
        }

        /// <summary>The state containers made by <see cref="With"/> share.</summary>
        private sealed class Registry
        {
            public readonly object Sync = new object();
            public readonly Dictionary<Type, List<ServiceRegistrationInfo>> Services = new Dictionary<Type, List<ServiceRegistrationInfo>>();
            public readonly ConcurrentDictionary<Type, ReflectionFactory> DynamicFactories = new ConcurrentDictionary<Type, ReflectionFactory>();
            public readonly List<IDisposable> Disposables = new List<IDisposable>();
            public bool IsDisposed;
        }
    }

    /// <summary>Makes the instances of one registration and keeps its singleton.</summary>
    public abstract class Factory
    {
        [ThreadStatic]
        private static HashSet<Factory> factoriesBeingCreated;

        private readonly object sync = new object();
        private object singleton;
        private bool isCreated;

        internal Factory(IReuse reuse, Setup setup)
        {
            Reuse = reuse ?? DryIoc.Reuse.Transient;
            Setup = setup ?? Setup.Default;
        }

        public IReuse Reuse { get; }

        public Setup Setup { get; }

        public virtual Type ImplementationType => null;

        internal object GetOrCreate(Container container, Request request)
        {
            if (Reuse != DryIoc.Reuse.Singleton)
            {
                return CreateGuarded(container, request);
            }
            lock (sync)
            {
                if (!isCreated)
                {
                    singleton = CreateGuarded(container, request);
                    isCreated = true;
                    if (singleton is IDisposable disposable)
                    {
                        container.TrackDisposable(disposable);
                    }
                }
                return singleton;
            }
        }

        internal abstract object Create(Container container, Request request);

        private object CreateGuarded(Container container, Request request)
        {
            var creating = factoriesBeingCreated ?? (factoriesBeingCreated = new HashSet<Factory>());
            if (!creating.Add(this))
            {
                throw new InvalidOperationException($"Recursive dependency detected while resolving {request.ServiceType}.");
            }
            try
            {
                return Create(container, request);
            }
            finally
            {
                creating.Remove(this);
            }
        }
    }

    /// <summary>Creates an implementation type through its constructor or a <see cref="Made"/> expression.</summary>
    public sealed class ReflectionFactory : Factory
    {
        private readonly Type implementationType;
        private readonly Made made;
        private readonly ConcurrentDictionary<Type, ReflectionFactory> closedFactories = new ConcurrentDictionary<Type, ReflectionFactory>();

        public ReflectionFactory(Type implementationType, IReuse reuse = null, Made made = null, Setup setup = null)
            : base(reuse, setup)
        {
            this.implementationType = made?.ImplementationType ?? implementationType;
            this.made = made;
        }

        public override Type ImplementationType => implementationType;

        internal override object Create(Container container, Request request)
        {
            return made != null ? made.Create(container) : Construct(container, null, null);
        }

        /// <summary>The factory of an open generic registration closed for <paramref name="serviceType"/>, or null.</summary>
        internal ReflectionFactory Close(Type serviceType)
        {
            return closedFactories.GetOrAdd(serviceType, t =>
            {
                try
                {
                    var closed = implementationType.MakeGenericType(t.GetGenericArguments());
                    return t.IsAssignableFrom(closed) ? new ReflectionFactory(closed, Reuse, null, Setup) : null;
                }
                catch (ArgumentException)
                {
                    // The type arguments break the implementation's constraints.
                    return null;
                }
            });
        }

        /// <summary>The public constructor with the most parameters the container can supply.</summary>
        internal ConstructorInfo SelectConstructor(Container container, Type wrappedType)
        {
            return implementationType.GetConstructors()
                .OrderByDescending(c => c.GetParameters().Length)
                .FirstOrDefault(c => c.GetParameters().All(p =>
                    p.ParameterType == wrappedType || p.IsOptional || container.CanResolve(p.ParameterType)));
        }

        /// <summary>Calls the selected constructor; a parameter of <paramref name="wrappedType"/> gets <paramref name="wrapped"/>.</summary>
        internal object Construct(Container container, Type wrappedType, object wrapped)
        {
            var constructor = SelectConstructor(container, wrappedType);
            if (constructor == null)
            {
                throw new InvalidOperationException($"No constructor of {implementationType} has parameters the container can resolve.");
            }
            var arguments = constructor.GetParameters()
                .Select(p => p.ParameterType == wrappedType ? wrapped
                    : p.IsOptional && !container.CanResolve(p.ParameterType) ? (p.HasDefaultValue ? p.DefaultValue : null)
                    : container.Resolve(p.ParameterType, null, IfUnresolved.Throw))
                .ToArray();
            return constructor.Invoke(arguments);
        }
    }

    internal sealed class DelegateFactory : Factory
    {
        private readonly Func<IResolverContext, object> factoryDelegate;

        public DelegateFactory(Func<IResolverContext, object> factoryDelegate, IReuse reuse, Setup setup)
            : base(reuse, setup)
        {
            this.factoryDelegate = factoryDelegate;
        }

        internal override object Create(Container container, Request request)
        {
            return factoryDelegate(container);
        }
    }
}
