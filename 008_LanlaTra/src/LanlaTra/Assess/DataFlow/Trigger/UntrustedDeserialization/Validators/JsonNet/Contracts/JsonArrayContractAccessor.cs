using System;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts;

/// <summary>
/// Accesses properties of JsonArrayContract.
/// </summary>
public class JsonArrayContractAccessor : JsonContainerContractAccessor
{
    /// <summary>
    /// Reads CollectionItemType from the untyped contract instance, so this class needs no
    /// compile-time reference to Json.NET types.
    /// </summary>
    private readonly Func<object, Type?> _jsonArrayCollectionItemTypeAccessor;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="instance">The instance of JsonArrayContract to be accessed.</param>
    /// <param name="jsonContainerContractItemTypeNameHandlingAccessor">Accessor for JsonContainerContract's ItemTypeNameHandling property.</param>
    /// <param name="jsonArrayCollectionItemTypeAccessor">Accessor for JsonArrayContract's CollectionItemType property.</param>
    public JsonArrayContractAccessor(
        object instance,
        Func<object, int?> jsonContainerContractItemTypeNameHandlingAccessor,
        Func<object, Type?> jsonArrayCollectionItemTypeAccessor)
        : base(instance, jsonContainerContractItemTypeNameHandlingAccessor) => _jsonArrayCollectionItemTypeAccessor = jsonArrayCollectionItemTypeAccessor;

    /// <summary>
    /// Returns the type of the collection item. This property is null for multidimensional arrays.
    /// </summary>
    /// <returns>The type of the collection item.</returns>
    public Type? GetCollectionItemType()
    {
        // A null accessor yields null, the same result as a multidimensional array, so callers
        // cannot tell the two apart and must treat null as unknown item type.
        if (_jsonArrayCollectionItemTypeAccessor is null)
        {
            return null;
        }

        return _jsonArrayCollectionItemTypeAccessor(Instance);
    }
}
