namespace System.Diagnostics.CodeAnalysis
{
  /// <summary>
  /// Parameter-only nullability hint: when the method returns the value given as ReturnValue, the
  /// marked parameter is not null.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
  [ExcludeFromCodeCoverage]
  [DebuggerNonUserCode]
  internal sealed class NotNullWhenAttribute2 : Attribute
  {
    /// <summary>Gets the return value condition.</summary>
    public bool ReturnValue { get; }

    /// <summary>
    /// Initializes the attribute with the specified return value condition.
    /// </summary>
    /// <param name="returnValue">
    /// The return value condition. If the method returns this value, the associated parameter will not be null.
    /// </param>
    public NotNullWhenAttribute2(bool returnValue) => ReturnValue = returnValue;
  }
}
