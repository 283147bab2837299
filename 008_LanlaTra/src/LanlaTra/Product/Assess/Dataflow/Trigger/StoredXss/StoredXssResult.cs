/*
 * Base read result; the shared NoTaint instance means no tainted column matched.
 */
namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    public record StoredXssResult
    {
        public static StoredXssResult NoTaint { get; } = new StoredXssResult();
    }
}
