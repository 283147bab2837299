/*
 * Per-document XXE state: flags for whether an attack was seen, whether it was effective, and
 * whether it was reported, plus the XML text and the entities resolved while parsing.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Details;

namespace LanlaTra.Product.Protect.Rules.Xxe
{
    public class XmlContext
    {
        public bool Attacked { get; set; }
        public bool EffectiveAttack { get; set; }
        public bool AttackReported { get; set; }
        public string Xml { get; set; }
        /// <summary>
        /// The list is created on first read, so callers can always add to it directly.
        /// </summary>
        public List<EntityWrapper> ResolvedEntities
        {
            get
            {
                if (_entities == null) _entities = new List<EntityWrapper>();
                return _entities;
            }

        }

        /// <summary>
        /// Copies each wrapper into a new ExternalEntity with the same ids. It returns an empty
        /// list, and does not create the backing list, when nothing was resolved.
        /// </summary>
        public List<ExternalEntity> GetResolvedEntities()
        {
            List<ExternalEntity> entityList = new List<ExternalEntity>();
            if (_entities == null || _entities.Count == 0)
                return entityList; 

            for (int i = 0; i < _entities.Count; i++)
            {
                entityList.Add(new ExternalEntity
                {
                    PublicId=  _entities[i].PublicId,
                    SystemId= _entities[i].SystemId
                });
            }            
            return entityList;
        }

        private List<EntityWrapper> _entities;
    }
}
