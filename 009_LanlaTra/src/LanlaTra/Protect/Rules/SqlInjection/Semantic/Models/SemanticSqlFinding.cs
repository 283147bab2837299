/*
 * Models one semantic SQL finding as a mutable pair: a finding type and a context locating the
 * offending region in the analyzed SQL. Taggers set both through object initializers.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Models
{
    public class SemanticSqlFinding
    {
        private SemanticSqlFindingType m_type;
        private FindingContext m_context;

        public SemanticSqlFindingType Type
        {
            get
            {
                return m_type;
            }
            set
            {
                m_type = value;
            }
        }
        
        /// <summary>
        /// Holds a single FindingContext, not a collection.
        /// </summary>
        public FindingContext Contexts
        {
            get
            {
                return m_context;
            }
            set
            {
                m_context = value;
            }
        }
    }
}
