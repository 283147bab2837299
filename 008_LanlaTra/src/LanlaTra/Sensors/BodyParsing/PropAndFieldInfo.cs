/*
 * Pairs a list of property metadata with a list of field metadata, replacing either null argument
 * with an empty list so callers can iterate both without null checks.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Telrario.Core.Shared.Agents;
using Telrario.Core.Shared.Infrastructure;
using Telrario.Core.Shared.Services;
using Telrario.Core.Shared.TrackedObjects;

namespace LanlaTra.Sensors.BodyParsing
{
    public class PropAndFieldInfo
    {
        public PropAndFieldInfo(List<TelrarioPropInfo> properties, List<TelrarioFieldInfo> fields)
        {
            AllProperties = properties ?? new List<TelrarioPropInfo>();
            AllFields = fields ?? new List<TelrarioFieldInfo>();
        }


        public List<TelrarioPropInfo> AllProperties { get; }
        public List<TelrarioFieldInfo> AllFields { get; }
    }
}
