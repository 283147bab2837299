/*
 * Binds against ParameterDescriptor as its base does, and if that leaves the accessor not fully
 * bound, retries against TriggerParameterDescriptor.
 */
namespace LanlaTra.Utilities.Reflection.AzureFunctions
{
    public class TriggerParameterDescriptorAccessor : ParameterDescriptorAccessor, ITriggerParameterDescriptorAccessor
    {
        public TriggerParameterDescriptorAccessor(object? instance) : base(instance)
        {
            if (!IsFullyBound)
            {
                BindDelegates("Microsoft.Azure.WebJobs.Host.Protocols.TriggerParameterDescriptor");
            }
        }
    }
}
