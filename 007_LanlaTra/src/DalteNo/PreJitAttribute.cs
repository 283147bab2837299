/*
 * Marker attribute with no members that can be applied only to methods.
 */
using System;

namespace DalteNo;

[AttributeUsage(AttributeTargets.Method)]
public class PreJitAttribute : Attribute
{
}
