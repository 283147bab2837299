namespace LanlaTra.Protect.Rules.Xxe
{
    using System.Collections.Generic;
    using DalteNo.TeamServerMessages.Details;

    /// <summary>
    /// Object that contains state information about the Xml data stream
    /// </summary>
    public class XmlContext
    {
        #region Fields

        /// <summary>
        /// The three flags are independent plain fields; nothing here enforces an order such as
        /// reported implying attacked.
        /// </summary>
        private bool attacked;
        private bool effectiveAttack;
        private bool attackReported;
        /// <summary>
        /// Holds whatever the caller assigns; no member of this class fills or clears it.
        /// </summary>
        private string xml;
        private List<EntityWrapper> entities;
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether the current xml stream has been classified as being attacked
        /// </summary>
        public bool Attacked
        {
            get
            {
                return this.attacked;
            }

            set
            {
                this.attacked = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the current xml stream is an effective attack (i.e. has been processed)
        /// </summary>
        public bool EffectiveAttack
        {
            get
            {
                return this.effectiveAttack;
            }

            set
            {
                this.effectiveAttack = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the attack has been reported (i.e. only report it once).
        /// </summary>
        public bool AttackReported
        {
            get
            {
                return this.attackReported;
            }

            set
            {
                this.attackReported = value;
            }
        }

        /// <summary>
        /// Gets or sets XML being processed by .Net framework.
        /// </summary>
        public string Xml
        {
            get
            {
                return this.xml;
            }

            set
            {
                this.xml = value;
            }
        }

        /// <summary>
        /// Gets the resolved entities.
        /// </summary>
        public List<EntityWrapper> ResolvedEntities
        {
            get
            {
                // Created on first read, so the getter never returns null and callers can add
                // entities directly without checking.
                if (this.entities == null)
                {
                    this.entities = new List<EntityWrapper>();
                }

                return this.entities;
            }
        }

        #endregion

        /// <summary>
        /// Convenience method to access the list of resolved entities as ExternalEntity objects
        /// </summary>
        /// <returns>The populated ExternalEntity list</returns>
        public List<ExternalEntity> GetResolvedEntities()
        {
            List<ExternalEntity> resolvedEntities = new List<ExternalEntity>();
            // Reads the field rather than the property so that calling this never allocates the
            // list; with no entities the result is an empty list, never null.
            if (this.entities != null)
            {
                foreach (EntityWrapper x in this.entities)
                {
                    // Each call builds new ExternalEntity objects holding only the public and
                    // system ids, so changes to the returned list do not touch the stored
                    // wrappers.
                    resolvedEntities.Add(new ExternalEntity()
                    {
                        PublicId = x.PublicId,
                        SystemId = x.SystemId
                    });
                }
            }

            return resolvedEntities;
        }
    }
}
