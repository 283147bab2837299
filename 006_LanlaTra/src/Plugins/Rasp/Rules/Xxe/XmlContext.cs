/*
 * Holds the XXE rule's state for one document: attack flags set while DTD entities are handled,
 * and the entities recorded for the report. GetResolvedEntities copies the recorded wrappers into
 * ExternalEntity messages for the report details.
 */
using DalteNo.TeamServerMessages.Details;
using System.Collections.Generic;

namespace LanlaTra.Plugins.Rasp.Rules.Xxe
{
    public class XmlContext
    {
        public bool Attacked { get; set; }
        public bool EffectiveAttack { get; set; }
        public bool AttackReported { get; set; }
        public string Xml { get; set; }

        private List<EntityWrapper> _entities;
        /// <summary>
        /// Created on first access, so this property never returns null. GetResolvedEntities reads
        /// the backing field instead and returns an empty list without allocating one.
        /// </summary>
        public List<EntityWrapper> ResolvedEntities
        {
            get
            {
                if (this._entities == null)
                {
                    this._entities = new List<EntityWrapper>();
                }
                return this._entities;
            }
        }

        /// <summary>
        /// Builds new ExternalEntity objects, so changes to the returned list do not touch the
        /// stored wrappers.
        /// </summary>
        public List<ExternalEntity> GetResolvedEntities()
        {
            List<ExternalEntity> resolved = new List<ExternalEntity>();

            if (this._entities == null)
            {
                return resolved;
            }

            for (int i = 0; i < this._entities.Count; i++)
            {
                resolved.Add(new ExternalEntity()
                {
                    PublicId = this._entities[i].PublicId,
                    SystemId = this._entities[i].SystemId
                });
            }

            return resolved;
        }
    }

    public class EntityWrapper
    {
        public string PublicId { get; set; }
        public string SystemId { get; set; }

        public EntityWrapper(string publicId, string systemId)
        {
            this.PublicId = publicId;
            this.SystemId = systemId;
        }
    }
}
