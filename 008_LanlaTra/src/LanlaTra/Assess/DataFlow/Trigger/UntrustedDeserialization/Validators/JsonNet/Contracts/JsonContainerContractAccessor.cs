using System;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators.JsonNet.Contracts;

/// <summary>
/// Accesses properties of JsonContainerContract.
/// </summary>
public class JsonContainerContractAccessor : JsonContractTypeAccessor
{
    /// <summary>
    /// Kept as int? rather than the TypeNameHandling enum, so the value must be compared against
    /// the enum's numeric values.
    /// </summary>
    private readonly Func<object, int?> _jsonContainerContractItemTypeNameHandlingAccessor;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="instance">The instance of JsonContainerContract to be accessed.</param>
    /// <param name="jsonContainerContractItemTypeNameHandlingAccessor">Accessor for JsonContainerContract's ItemTypeNameHandling property.</param>
    public JsonContainerContractAccessor(
        object instance,
        Func<object, int?> jsonContainerContractItemTypeNameHandlingAccessor)
        : base(instance) => _jsonContainerContractItemTypeNameHandlingAccessor = jsonContainerContractItemTypeNameHandlingAccessor;

    /// <summary>
    /// The value that will be used to disambiguate the container items.
    /// This should match the type of the JSON.NET TypeNameHanding enumeration.
    /// This is the value of JsonContainerContract.ItemTypeNameHandling.
    /// </summary>
    /// <returns>The item type name handling value.</returns>
    public int? GetItemTypeNameHandling()
    {
        // With no accessor the handling is reported as null, meaning unknown, never as zero, which
        // callers must not read as a TypeNameHandling setting.
        if (_jsonContainerContractItemTypeNameHandlingAccessor is null)
        {
            return null;
        }

        return _jsonContainerContractItemTypeNameHandlingAccessor(Instance);
    }
}
