/*
 * Provides a fixed lookup from a service interface type to the concrete type used for it by
 * default. The table is built once, when the class is first used, and is exposed only as an
 * IReadOnlyDictionary, which offers lookup but no add or remove methods.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autofac;
using DalteNo.Configuration;
using DalteNo.Identification;
using DalteNo.Logs;
using Telrario.LocalClient.Model;
using Telrario.Logs;
using Telrario.NCLR.LoaderV2.Configuration;
using LanlaTra;
using LanlaTra.Configuration;
using LanlaTra.Model.Trace;
using LanlaTra.PathTraversal;
using LanlaTra.Policy;
using LanlaTra.Profiling;
using LanlaTra.Sampling;
using LanlaTra.Sensors;
using LanlaTra.Trace;
using Module = Autofac.Module;
using DalteNo.Agent;
using DalteNo.Insights;
using DalteNo.Insights.ViewModels;
using DalteNo.Services;
using DalteNo.Settings;
using Telrario.LocalClient.Insights;
using Telrario.NCLR;
using LanlaTra.Disk;
using Telrario.TeamServer;
using Type = System.Type;
using Label = LanlaTra.Trace.Label;

namespace Telrario.LocalClient
{
    /// <summary>
    /// The table holds one entry, IStackTraceDictionary to StackTraceDictionary. Looking up any
    /// other key with the indexer throws KeyNotFoundException, so TryGetValue fits services that
    /// may have no default.
    /// </summary>
    public static class TypeDiscoveryContainer
    {
        /// <summary>Dictionary mapping default services</summary>
        public static IReadOnlyDictionary<Type, Type> DefaultServiceImplementations { get; } =
            new Dictionary<Type, Type>
            {
                { typeof(IStackTraceDictionary), typeof(StackTraceDictionary) }
            };
    }
}
