/*
 * Declares conversion of a string into a requested Type, plus a non-null default value for each
 * Type.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace DalteNo.Configurations.Internals;

public interface IValueConvertersContainer
{
  bool TryConvert(Type requestedFormat, string value, [NotNullWhen(true)] out object? result);
  object GetDefaultValue(Type requestedFormat);
}
