/*
 * Reads the non-public "url" field of a schema entity through reflection and returns it as an
 * EntityWrapper whose system id is the URL text and whose public id is empty. The field is found
 * once, from the first non-null object passed in, using double-checked locking on a volatile flag.
 * A null object or a missing field leaves the reflector uninitialized, so the next call retries,
 * while the error is logged only once.
 */
using System.Reflection;

using DalteNo.Logs;
using LanlaTra.Sensors;

#nullable enable

namespace LanlaTra.Protect.Rules.Xxe
{
    // for .NET 2.0
    public class SchemaEntityClr2Reflector
    {
        private readonly object @lock = new object();
        private volatile bool _init;
        private FieldInfo? _urlInfo;
        private bool didLog;

        public EntityWrapper? GetEntity( object schemaEntity )
        {
            if ( !_init )
            {
                lock ( @lock )
                {
                    if ( !_init )
                    {
                        Initialize( schemaEntity );
                    }
                }
            }

            EntityWrapper? entity = null;
            // A null entity returns null here, even after initialization, instead of failing in
            // the reflection read below.
            if ( !_init || schemaEntity == null )
            {
                return entity;
            }

            var urlObj = _urlInfo!.GetValue( schemaEntity );
            if ( urlObj != null )
            {
                // The public id is set to an empty string, not null, and any non-null field value
                // is turned into text through ToString.
                entity = new EntityWrapper( string.Empty, urlObj.ToString() );
            }

            return entity;
        }

        private void Initialize( object? sampleObj )
        {
            // A null sample cannot show its type, so _init stays false and the next non-null
            // entity starts discovery again.
            if ( sampleObj != null )
            {
                var type = sampleObj.GetType();
                var flags = BindingFlags.Instance | BindingFlags.NonPublic;

                _urlInfo = type.GetField( "url", flags );
                if ( _urlInfo == null )
                {
                    LogIfNeeded( "Failed to find 'url' field on SchemaEntity type" );
                    return;
                }

                _init = true;
            }
        }

        private void LogIfNeeded( string s )
        {
            if ( !didLog )
            {
                Logging.LogError( s );
                didLog = true;
            }
        }
    }
}
