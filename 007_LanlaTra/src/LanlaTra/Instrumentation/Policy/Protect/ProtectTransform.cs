/*
 * Protect transform kinds with values fixed explicitly at 0, 1 and 2.
 */
namespace LanlaTra.Instrumentation.Policy.Protect
{
    public enum ProtectTransform
    {
        ProtectCodeTransform = 0,
        ProtectWithReturnCodeTransform = 1,
        ProtectWithReturnValueTaskTransform = 2,
    }
}
