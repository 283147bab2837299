/*
 * Declares key lookups in both directions between a current name and an old name, each out value
 * non-null when returning true.
 */
using System.Diagnostics.CodeAnalysis;

namespace DalteNo.Configurations.Internals.Translators;

public interface IChangedKeyMap
{
  bool TryGetMovedKey(string name, [NotNullWhen(true)] out string? oldName);

  bool TryGetOldKey(string oldName, [NotNullWhen(true)] out string? name);
}
