/*
 * Extends IValueSource with a lookup that returns both the value and its ConfigFileLocation, both
 * non-null on true, alongside a nullable file path and a validity flag.
 */
using System.Diagnostics.CodeAnalysis;
using DalteNo.Configurations.Internals.Helpers;

namespace DalteNo.Configurations.Internals.ValueSources;

public interface IFileConfigValueSource : IValueSource
{
  bool TryGetValue(string key, [NotNullWhen(true)] out string? value, [NotNullWhen(true)] out ConfigFileLocation? source);

  string? ConfigFilePath { get; }
  
  bool IsConfigFileValid { get; }
}
