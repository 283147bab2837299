using System.Collections.Generic;
using DalteNo.TeamServerMessages.Details;

namespace LanlaTra.Protect.Rules.Xxe
{
    // Note this is not thread-safe but that is OK since its lifetime is limited to
    // 1 call-stack on 1 thread. Instances are never saved in any container etc.
    public class XmlContext
    {
        /// <summary>
        /// Set when an external entity is seen; only in monitor mode does XmlEndDoc turn this into
        /// a reported sample.
        /// </summary>
        public bool Attacked { get; set; }
        public bool EffectiveAttack { get; set; }
        /// <summary>
        /// Also checked by XmlEndDoc so a nested reader in the same document does not report a
        /// second time.
        /// </summary>
        public bool AttackReported { get; set; } // To prevent more than 1 report per context
        public string Xml { get; set; }

        /// <summary>
        /// All external entities resolved during execution of an XAttack
        /// </summary>
        public List<EntityWrapper> ResolvedEntities
        {
            get
            {
                // Created lazily so contexts that never resolve an entity allocate no list.
                if (_entities == null)
                {
                    _entities = new List<EntityWrapper>();
                }
                return _entities;
            }
        }

        /// <summary>
        /// Copies the wrappers into report DTOs; returns an empty list, never null, when nothing
        /// was resolved.
        /// </summary>
        public List<ExternalEntity> GetResolvedEntities()
        {
            var retList = new List<ExternalEntity>();

            if (_entities == null)
            {
                return retList;
            }

            for (int i = 0; i < _entities.Count; i++)
            {
                retList.Add(new ExternalEntity
                {
                    PublicId = _entities[i].PublicId, SystemId = _entities[i].SystemId
                });
            }

            return retList;
        }

        private List<EntityWrapper> _entities;
    }
}
