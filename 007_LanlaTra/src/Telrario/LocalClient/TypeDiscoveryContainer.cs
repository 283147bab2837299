using System;
using System.Collections.Generic;
using Telrario.LocalClient.Model;
using LanlaTra.Model.Trace;

namespace Telrario.LocalClient
{
    /// <summary>
    /// Anchor for type discovery in the Telrario.LocalClient project
    /// </summary>
    public static class TypeDiscoveryContainer
    {
        //For sans teamserver we need to be able to provide these services if no other overrides exist.
        public static IReadOnlyDictionary<Type, Type> DefaultServiceImplementations { get; } = new Dictionary<Type, Type>
        {
            { typeof(IStackTraceDictionary), typeof(StackTraceDictionary) },
        };
    }
}
