/*
 * Declares a converter tied to one Format Type; unlike the container's, its default value may be
 * null.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace DalteNo.Configurations.Internals.ValueConverters;

public interface IValueConverter
{
  Type Format { get; }
  
  bool TryConvert(string value, [NotNullWhen(true)] out object? result);
  object? GetDefaultValue();
}
