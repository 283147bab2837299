/*
 * Decides whether a finding was already reported by hashing its identifying fields and looking the
 * hash up in an injected finding cache. DetermineIsDuplicateAndSetHash stores the hash on the
 * finding before the lookup. This means callers such as
 * FileAnalysisEngine.ExcludeDuplicateFindings can see the hash on kept and discarded findings
 * alike.
 */
namespace GalveLor
{
    using System.Text;
    using Common.Assess;
    using Common.TeamServerMessages.Finding;
    using Common.Utilities;


    /// <summary>
    /// Detects whether a FindingDTM object is equal to any cached DTM objects.
    /// </summary>
    public class ConfigVulnDuplicateDetector
    {
        private readonly IFindingCache findingCache;

        public ConfigVulnDuplicateDetector( IFindingCache findingCache )
        {
            this.findingCache = findingCache;
        }

        public bool DetermineIsDuplicateAndSetHash( FindingDTM finding )
        {
            // The hash is assigned whatever the cache answers.
            finding.Hash = this.CalculateHash( finding );
            return this.findingCache.IsFindingCached( finding.Hash );
        }

        private long CalculateHash( FindingDTM finding )
        {
            return HashUtil.CalculateSHA1Hash( this.GetHashString( finding ) );
        }

        /// <summary>
        /// Concatenates the rule id, then the "path" and "locationPath" properties when present and
        /// non-empty, then ApplicationName. Other properties, such as "aspx" or "snippet", do not
        /// affect the hash. FileAnalysisEngine sets ApplicationName before this runs, so the same
        /// rule in two applications hashes differently.
        /// </summary>
        private string GetHashString( FindingDTM finding )
        {
            var hashString = new StringBuilder( 128 );
            hashString.Append( finding.RuleId );

            if ( finding.Properties != null )
            {
                if ( finding.Properties.TryGetValue( "path", out var path ) )
                {
                    if ( !string.IsNullOrEmpty( path ) )
                    {
                        hashString.Append( path );
                    }
                }

                if ( finding.Properties.TryGetValue( "locationPath", out var locationPath ) )
                {
                    if ( !string.IsNullOrEmpty( locationPath ) )
                    {
                        hashString.Append( locationPath );
                    }
                }
            }

            if ( !string.IsNullOrEmpty( finding.ApplicationName ) )
            {
                hashString.Append( finding.ApplicationName );
            }

            return hashString.ToString();
        }
    }
}
