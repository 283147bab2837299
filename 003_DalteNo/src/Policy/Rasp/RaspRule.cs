namespace DalteNo.Policy.Rasp
{
    using DalteNo.Policy.Protect;

    /// <summary>
    /// A hook point for protection, the older name of ProtectRule: built as a Protect rule with
    /// fixed flags, and only name, signature and inherit vary.
    /// </summary>
    public class RaspRule : ProtectRule
    {
        /// <summary>
        /// Gets or sets a value indicating whether this rule should be added to the standard
        /// hooking routine.  If false, this rule is not RASPable.
        /// </summary>
        public bool AddRaspHookUnderAssess { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the RASP hook should be applied after or
        /// before the normal assess hook.
        /// </summary>
        public bool RaspHookAfter { get; set; }

        /// <summary>
        /// Gets or sets a data pointer to the source data for appscan events.
        /// </summary>
        public new DataPointer Source { get; set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="RaspRule" /> class.
        /// </summary>
        /// <param name="ruleId">Name of the rule.</param>
        /// <param name="signature">Signature that represents the method.</param>
        /// <param name="hasAnySlot">When true, will add a RASP hook to the method, when false, won't.</param>
        /// <param name="hasPreFilter">When addRasp is true, whether or not to add the RASP hook before or
        /// after the normal assess hook.</param>
        /// <param name="source">Target of the sink.</param>
        /// <param name="isNative">Whether the rule also applies to inheriting types.</param>
        public RaspRule(
            string ruleId,
            string signature,
            bool hasAnySlot = true,
            bool hasPreFilter = false,
            DataPointer source = null,
            bool isNative = false)
            : base(ruleId, signature, hasAnySlot, hasPreFilter, source, isNative)
        {
            // When this is false, the signature is kept but not added to the standard hooking
            // routine.
            this.AddRaspHookUnderAssess = hasAnySlot;
            this.RaspHookAfter = hasPreFilter;
            // The constructor parameter source is stored as Source.
            this.Source = source;
        }
    }
}
