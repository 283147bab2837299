namespace DalteNo.Policy
{
    /// <summary>
    /// enum used to determine route request
    /// </summary>
    public enum RuleType
    {
        /// <summary>
        /// no rule marking
        /// </summary>
        None,

        /// <summary>
        /// assess rule
        /// </summary>
        Assessment,

        /// <summary>
        /// inventory rule
        /// </summary>
        Inventory,

        /// <summary>
        /// Protect rule
        /// </summary>
        Protect
    }
}
