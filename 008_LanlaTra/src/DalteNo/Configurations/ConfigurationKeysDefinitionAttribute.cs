/*
 * Marker attribute, usable only on classes, carrying no data or behavior.
 */
using System;

namespace DalteNo.Configurations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigurationKeysDefinitionAttribute : Attribute { }
}
