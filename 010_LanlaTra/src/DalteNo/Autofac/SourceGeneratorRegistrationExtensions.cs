/*
 * Registers implementation types taken from a prebuilt map of service type to implementation
 * types, without scanning assemblies. Each method picks a set of types from the map and passes it
 * to Autofac's RegisterTypes. It returns the scanning builder so the caller can keep configuring
 * the registrations. If no map key matches, it throws ArgumentException instead.
 */
using System;
using System.Data;
using Autofac;
using Autofac.Builder;
using Autofac.Features.Scanning;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Autofac.Conventions;

namespace DalteNo.Autofac
{
    public static class SourceGeneratorRegistrationExtensions
    {
        // register by interface type from a ServiceLocator(Autofac implemenation) 
        public static IRegistrationBuilder<object, ScanningActivatorData, DynamicRegistrationStyle>
            RegisterOpenTypesOf(this ContainerBuilder builder, Type type, IReadOnlyDictionary<Type, IReadOnlyCollection<Type>> dictionary)
        {
            // Matches keys that are closed forms of the given open generic definition. For
            // example, with IHandler<>, the key IHandler<Order> matches, and the implementation
            // lists of all matching keys are flattened into one list.
            var types = dictionary.Where(x => x.Key.IsConstructedGenericType && x.Key.GetGenericTypeDefinition() == type)
                        .SelectMany(x => x.Value).ToList();

            if (types.Any())
            {
                return builder.RegisterTypes(types.ToArray());
            }

            throw new ArgumentException($"Interface '{type.FullName}' was not found.");
        }

        // register by interface type from a ServiceLocator(Autofac implemenation) 
        public static IRegistrationBuilder<object, ScanningActivatorData, DynamicRegistrationStyle>
            RegisterTypesOf(this ContainerBuilder builder, Type type, IReadOnlyDictionary<Type, IReadOnlyCollection<Type>> dictionary, Func<Type, bool>? predicate = null)
        {
            // Only an exact key counts here. A missing key throws, but if the predicate filters
            // out every type, the empty array is still registered without an error.
            if (dictionary.TryGetValue(type, out var implementations))
            {
                // A null predicate keeps every implementation.
                var types = implementations.Where(x => predicate?.Invoke(x) ?? true).ToArray();
                return builder.RegisterTypes(types);
            }

            throw new ArgumentException($"Interface '{type.FullName}' was not found.");
        }

        // register by interface type from a ServiceLocator(Autofac implemenation) 
        public static IRegistrationBuilder<object, ScanningActivatorData, DynamicRegistrationStyle>
            RegisterTypesOf<T>(this ContainerBuilder builder, IReadOnlyDictionary<Type, IReadOnlyCollection<Type>> dictionary, Func<Type, bool>? predicate = null)
        {
            return RegisterTypesOf(builder, typeof(T), dictionary, predicate);
        }

    }
}
