/*
 * Extends an Autofac ContainerBuilder so a module type can be added only once, tracked by its full
 * type name in the builder's Properties, and so the built container can resolve itself and any
 * concrete type that is not registered. It also declares a marker attribute for classes that has
 * no members.
 */
using System;
using Autofac;

// ReSharper disable once CheckNamespace
namespace DalteNo.Autofac
{
    public static class AutofacCompatibilityExtensions
    {
        public static global::Autofac.ContainerBuilder AddRegistry<T>(this global::Autofac.ContainerBuilder builder) where T : global::Autofac.Module, new()
        {
            // Adding the same module type a second time throws ArgumentException instead of
            // registering the module again.
            if (builder.Properties.ContainsKey(typeof(T).FullName))
            {
                throw new ArgumentException(string.Format("Registry '{0}' has already been registered.", typeof(T)));
            }
            builder.Properties.Add(typeof(T).FullName, true);
            builder.RegisterModule<T>();
            return builder;
        }

        public static global::Autofac.ContainerBuilder WithTelrarioConventions(this global::Autofac.ContainerBuilder builder)
        {
            // The build callback below fills this in, so the IContainer registration returns the
            // built container; until the callback fires it is still null.
            global::Autofac.IContainer container = null;
            builder
                .RegisterBuildCallback(c => container = (global::Autofac.IContainer)c);

            builder
                .Register(_ => container)
                .AsSelf()
                .SingleInstance(); // required, lest we have something request another instance of IContainer, causing the callback to fire and overwrite `container`
            builder.RegisterSource(new global::Autofac.Features.ResolveAnything.AnyConcreteTypeNotAlreadyRegisteredSource());

            return builder;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DoNotAutoRegisterAttribute : Attribute
    {
        public DoNotAutoRegisterAttribute() { }
    }
}
