/*
 * Declares a Try-style lookup whose out version is non-null whenever the call returns true.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace DalteNo.Configurations.Internals.Helpers;

public interface IFrameworkQuirksVersionHelper
{
  bool TryGetQuirksVersion([NotNullWhen(true)] out Version? version);
}
