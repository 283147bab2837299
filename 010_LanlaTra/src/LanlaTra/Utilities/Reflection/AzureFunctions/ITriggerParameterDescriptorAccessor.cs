namespace LanlaTra.Utilities.Reflection.AzureFunctions
{
    /// <summary>
    /// A parameter descriptor bound as the trigger's own descriptor type.
    /// </summary>
    public interface ITriggerParameterDescriptorAccessor : IParameterDescriptorAccessor
    {
    }
}
