namespace DalteNo.Policy.Rasp
{
    /// <summary>
    /// A hook point for protection. The base is always built with RuleType.Defend and fixed flags,
    /// and only name, signature and inherit vary.
    /// </summary>
    public class RaspRule : FenveNo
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
        public DataPointer Source { get; set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="RaspRule" /> class.
        /// </summary>
        /// <param name="name">Name of the rule.</param>
        /// <param name="sig">Signature that represents the method.</param>
        /// <param name="addRaspHookUnderAssess">When true, will add a RASP hook to the method, when false, won't.</param>
        /// <param name="raspHookAfter">When addRasp is true, whether or not to add the RASP hook before or
        /// after the normal assess hook.</param>
        /// <param name="target">Target of the sink.</param>
        /// <param name="inherit">Whether the rule also applies to inheriting types.</param>
        public RaspRule(
            string name,
            string sig,
            bool addRaspHookUnderAssess = true,
            bool raspHookAfter = false,
            DataPointer target = null,
            bool inherit = false)
            : base(name, sig, RuleType.Defend, false, true, inherit, -1)
        {
            // When this is false, the signature is kept but not added to the standard hooking
            // routine.
            this.AddRaspHookUnderAssess = addRaspHookUnderAssess;
            this.RaspHookAfter = raspHookAfter;
            // The constructor parameter target is stored as Source.
            this.Source = target;
        }
    }
}
