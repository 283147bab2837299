
namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    /// <summary>
    /// The base class for Stored XSS detection.
    /// </summary>
    public record StoredXssResult
    {
        /// <summary>
        /// The default StoredXSS result to send for any scenario in which we cannot detect a taint,
        /// assumed to be a safe interaction.
        /// </summary>
        public static StoredXssResult NoTaint { get; } = new();
    }
}
