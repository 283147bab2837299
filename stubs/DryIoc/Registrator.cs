// A small replacement for the DryIoc container, written for this project because DryIoc is not
// served: the registration and resolution API (Registrator, Resolver, Reuse, Setup, Made, Arg,
// Rules), with only the members the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace DryIoc
{
    public enum IfUnresolved
    {
        Throw,
        ReturnDefault
    }

    public enum IfAlreadyRegistered
    {
        AppendNotKeyed,
        Throw,
        Keep,
        Replace,
        AppendNewImplementation
    }

    public interface IReuse
    {
    }

    public static class Reuse
    {
        public static readonly IReuse Singleton = new NamedReuse("Singleton");

        public static readonly IReuse Transient = new NamedReuse("Transient");

        private sealed class NamedReuse : IReuse
        {
            private readonly string name;

            public NamedReuse(string name)
            {
                this.name = name;
            }

            public override string ToString() => name;
        }
    }

    public sealed class Setup
    {
        public static readonly Setup Default = new Setup(false, null, false);

        /// <summary>An open generic that wraps each registered service of its type argument.</summary>
        public static readonly Setup Wrapper = new Setup(false, null, true);

        private Setup(bool allowDisposableTransient, Func<Request, bool> condition, bool isWrapper)
        {
            AllowDisposableTransient = allowDisposableTransient;
            Condition = condition;
            IsWrapper = isWrapper;
        }

        public bool AllowDisposableTransient { get; }

        /// <summary>Checked at each resolution; the registration is skipped when it returns false.</summary>
        public Func<Request, bool> Condition { get; }

        public bool IsWrapper { get; }

        public static Setup With(bool allowDisposableTransient = false, Func<Request, bool> condition = null)
        {
            return new Setup(allowDisposableTransient, condition, false);
        }
    }

    /// <summary>Placeholders for arguments the container supplies in a <see cref="Made.Of{T}"/> expression.</summary>
    public static class Arg
    {
        public static T Of<T>()
        {
            throw new InvalidOperationException("Arg.Of is a placeholder read by Made.Of and is not meant to be called.");
        }
    }

    /// <summary>How a service is made: a constructor or method call whose Arg.Of arguments are resolved.</summary>
    public class Made
    {
        private readonly LambdaExpression expression;

        private Made(LambdaExpression expression)
        {
            this.expression = expression;
        }

        internal Type ImplementationType => expression.Body.Type;

        public static TypedMade<T> Of<T>(Expression<Func<T>> serviceReturningExpr)
        {
            if (!(serviceReturningExpr.Body is NewExpression) && !(serviceReturningExpr.Body is MethodCallExpression))
            {
                throw new ArgumentException("Made.Of expects a constructor or method call.", nameof(serviceReturningExpr));
            }
            return new TypedMade<T>(serviceReturningExpr);
        }

        internal object Create(Container container)
        {
            if (expression.Body is NewExpression newExpression)
            {
                return newExpression.Constructor.Invoke(Arguments(container, newExpression.Arguments));
            }
            var call = (MethodCallExpression)expression.Body;
            var target = call.Object == null ? null : Evaluate(container, call.Object);
            return call.Method.Invoke(target, Arguments(container, call.Arguments));
        }

        private static object[] Arguments(Container container, IEnumerable<Expression> arguments)
        {
            return arguments.Select(a => Evaluate(container, a)).ToArray();
        }

        private static object Evaluate(Container container, Expression expression)
        {
            if (expression is UnaryExpression unary && unary.NodeType == ExpressionType.Convert && !unary.Type.IsValueType)
            {
                return Evaluate(container, unary.Operand);
            }
            if (expression is MethodCallExpression call && call.Method.DeclaringType == typeof(Arg))
            {
                return container.Resolve(call.Method.ReturnType, null, IfUnresolved.Throw);
            }
            return Expression.Lambda<Func<object>>(Expression.Convert(expression, typeof(object))).Compile()();
        }

        public sealed class TypedMade<T> : Made
        {
            internal TypedMade(LambdaExpression expression)
                : base(expression)
            {
            }
        }
    }

    public sealed class Rules
    {
        public static readonly Rules Default = new Rules(false, true, new Func<Request, Factory>[0]);

        private Rules(bool concreteTypeDynamicRegistrations, bool throwOnRegisteringDisposableTransient, Func<Request, Factory>[] unknownServiceResolvers)
        {
            ConcreteTypeDynamicRegistrations = concreteTypeDynamicRegistrations;
            ThrowOnRegisteringDisposableTransient = throwOnRegisteringDisposableTransient;
            UnknownServiceResolvers = unknownServiceResolvers;
        }

        public bool ConcreteTypeDynamicRegistrations { get; }

        public bool ThrowOnRegisteringDisposableTransient { get; }

        public Func<Request, Factory>[] UnknownServiceResolvers { get; }

        /// <summary>Unregistered concrete classes are resolved through their constructors (transient).</summary>
        public Rules WithConcreteTypeDynamicRegistrations()
        {
            return new Rules(true, ThrowOnRegisteringDisposableTransient, UnknownServiceResolvers);
        }

        public Rules WithoutThrowOnRegisteringDisposableTransient()
        {
            return new Rules(ConcreteTypeDynamicRegistrations, false, UnknownServiceResolvers);
        }

        /// <summary>Adds a resolver asked for a factory when a service has no registration; null means unknown.</summary>
        public Rules WithUnknownServiceResolvers(Func<Request, Factory> unknownServiceResolver)
        {
            return new Rules(ConcreteTypeDynamicRegistrations, ThrowOnRegisteringDisposableTransient,
                UnknownServiceResolvers.Concat(new[] { unknownServiceResolver }).ToArray());
        }
    }

    public static class Registrator
    {
        public static void Register<TService, TImplementation>(this IRegistrator registrator, IReuse reuse = null, Made made = null,
            Setup setup = null, IfAlreadyRegistered? ifAlreadyRegistered = null, object serviceKey = null)
            where TImplementation : TService
        {
            registrator.Register(new ReflectionFactory(typeof(TImplementation), reuse, made, setup), typeof(TService), serviceKey, ifAlreadyRegistered, true);
        }

        public static void Register<TService, TImplementation>(this IRegistrator registrator, Setup setup)
            where TImplementation : TService
        {
            registrator.Register<TService, TImplementation>(null, null, setup);
        }

        public static void Register<TService>(this IRegistrator registrator, IReuse reuse = null, Made made = null,
            Setup setup = null, IfAlreadyRegistered? ifAlreadyRegistered = null, object serviceKey = null)
        {
            registrator.Register(new ReflectionFactory(typeof(TService), reuse, made, setup), typeof(TService), serviceKey, ifAlreadyRegistered, true);
        }

        public static void Register<TService>(this IRegistrator registrator, Made made, IReuse reuse)
        {
            registrator.Register<TService>(reuse, made);
        }

        public static void Register(this IRegistrator registrator, Type serviceAndImplementationType, IReuse reuse = null, Made made = null,
            Setup setup = null, IfAlreadyRegistered? ifAlreadyRegistered = null, object serviceKey = null)
        {
            registrator.Register(serviceAndImplementationType, serviceAndImplementationType, reuse, made, setup, ifAlreadyRegistered, serviceKey);
        }

        public static void Register(this IRegistrator registrator, Type serviceType, Type implementationType, IReuse reuse = null, Made made = null,
            Setup setup = null, IfAlreadyRegistered? ifAlreadyRegistered = null, object serviceKey = null)
        {
            registrator.Register(new ReflectionFactory(implementationType, reuse, made, setup), serviceType, serviceKey, ifAlreadyRegistered, false);
        }

        /// <summary>Registers the implementation under itself and its own interfaces and base classes, sharing one factory.</summary>
        public static void RegisterMany<TImplementation>(this IRegistrator registrator, IReuse reuse = null, Setup setup = null,
            IfAlreadyRegistered? ifAlreadyRegistered = null, object serviceKey = null)
        {
            var implementationType = typeof(TImplementation);
            var factory = new ReflectionFactory(implementationType, reuse, null, setup);
            var baseTypes = new List<Type>();
            for (var type = implementationType; type != null && type != typeof(object); type = type.BaseType)
            {
                baseTypes.Add(type);
            }
            var serviceTypes = baseTypes.Concat(implementationType.GetInterfaces())
                .Where(t => t == implementationType || (t.Namespace != "System" && !(t.Namespace ?? string.Empty).StartsWith("System.")));
            foreach (var serviceType in serviceTypes)
            {
                registrator.Register(factory, serviceType, serviceKey, ifAlreadyRegistered, false);
            }
        }

        public static void RegisterDelegate<TService>(this IRegistrator registrator, Func<IResolverContext, TService> factoryDelegate,
            IReuse reuse = null, Setup setup = null, IfAlreadyRegistered? ifAlreadyRegistered = null, object serviceKey = null)
        {
            registrator.Register(new DelegateFactory(context => factoryDelegate(context), reuse, setup), typeof(TService), serviceKey, ifAlreadyRegistered, true);
        }

        public static bool IsRegistered<TService>(this IRegistrator registrator, object serviceKey = null)
        {
            return registrator.IsRegistered(typeof(TService), serviceKey);
        }
    }

    public static class Resolver
    {
        public static TService Resolve<TService>(this IResolver resolver, IfUnresolved ifUnresolved = IfUnresolved.Throw)
        {
            var service = resolver.Resolve(typeof(TService), ifUnresolved);
            return service == null ? default(TService) : (TService)service;
        }

        public static object Resolve(this IResolver resolver, Type serviceType)
        {
            return resolver.Resolve(serviceType, IfUnresolved.Throw);
        }

        /// <summary>
        /// Every registration of the service, keyed or not; with <paramref name="requiredServiceType"/>
        /// those of that type (a wrapper type gives one wrapper per wrapped service) cast to the service.
        /// </summary>
        public static IEnumerable<TService> ResolveMany<TService>(this IResolver resolver, Type requiredServiceType = null)
        {
            return resolver.ResolveMany(typeof(TService), requiredServiceType).Cast<TService>();
        }
    }
}
