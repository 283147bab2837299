using System;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts;

/// <summary>
/// Accesses properties of JsonDictionaryContract.
/// </summary>
public class JsonDictionaryContractAccessor : JsonContainerContractAccessor
{
    /// <summary>
    /// Key and value types are read through separate accessors, so either may be present while the
    /// other is missing.
    /// </summary>
    private readonly Func<object, Type?> _jsonDictionaryKeyTypeAccessor;
    private readonly Func<object, Type?> _jsonDictionaryValueTypeAccessor;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="instance">The instance of JsonDictionaryContract to be accessed.</param>
    /// <param name="jsonContainerContractItemTypeNameHandlingAccessor">Accessor for JsonContainerContract's ItemTypeNameHandling property.</param>
    /// <param name="jsonDictionaryKeyTypeAccessor">Accessor for JsonDictionaryContract's DictionaryKeyType property.</param>
    /// <param name="jsonDictionaryValueTypeAccessor">Accessor for JsonDictionaryContract's DictionaryValueType property.</param>
    public JsonDictionaryContractAccessor(
        object instance,
        Func<object, int?> jsonContainerContractItemTypeNameHandlingAccessor,
        Func<object, Type?> jsonDictionaryKeyTypeAccessor,
        Func<object, Type?> jsonDictionaryValueTypeAccessor)
        : base(instance, jsonContainerContractItemTypeNameHandlingAccessor)
    {
        _jsonDictionaryKeyTypeAccessor = jsonDictionaryKeyTypeAccessor;
        _jsonDictionaryValueTypeAccessor = jsonDictionaryValueTypeAccessor;
    }

    /// <summary>
    /// The DataContract dictionary key.
    /// This is the value of JsonDictionaryContract.DictionaryKeyType.
    /// </summary>
    /// <returns>The dictionary key.</returns>
    public Type? GetDictionaryKeyType()
    {
        // A missing key accessor gives null rather than throwing; callers checking risky key types
        // must handle null as unknown.
        if (_jsonDictionaryKeyTypeAccessor is null)
        {
            return null;
        }

        return _jsonDictionaryKeyTypeAccessor(Instance);
    }

    /// <summary>
    /// The DataContract dictionary value.
    /// This is the value of JsonDictionaryContract.DictionaryValueType.
    /// </summary>
    /// <returns>The dictionary value.</returns>
    public Type? GetDictionaryValueType()
    {
        // As with the key type, a null accessor gives null, so a dictionary whose value type
        // cannot be read does not fail here and needs explicit handling by the caller.
        if (_jsonDictionaryValueTypeAccessor is null)
        {
            return null;
        }

        return _jsonDictionaryValueTypeAccessor(Instance);
    }
}
