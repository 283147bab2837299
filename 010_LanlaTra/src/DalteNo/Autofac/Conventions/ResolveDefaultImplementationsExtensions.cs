/*
 * Extends Autofac's ContainerBuilder so that a map from service types to implementation types is
 * wrapped in a ResolveDefaultImplementationsSource and registered as a registration source.
 */
using Autofac;
using Autofac.Core;
using System;
using System.Collections.Generic;

namespace DalteNo.Autofac.Conventions
{
    public static class ResolveDefaultImplementationsExtensions
    {
        public static void RegisterFallbackDefaultImplementations(
            this ContainerBuilder builder,
            IReadOnlyDictionary<Type, Type> dictionary)
        {
            var source = new ResolveDefaultImplementationsSource(dictionary);
            builder.RegisterSource(source);
        }
    }
}
