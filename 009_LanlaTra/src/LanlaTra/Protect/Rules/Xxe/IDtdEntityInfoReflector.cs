/*
 * Reads the public and system ids of an entity object through reflection and returns them as an
 * EntityWrapper. The first call to GetEntity finds the properties on that object's runtime type,
 * using double-checked locking on a volatile flag. Later calls reuse the cached PropertyInfo
 * objects, so every object passed in must be of that same type. If discovery fails, GetEntity
 * returns null and tries discovery again on the next call, but the error is logged only once.
 */
using System;
using System.Reflection;

using DalteNo.Logs;

#nullable enable

namespace LanlaTra.Protect.Rules.Xxe
{
    // for .NET 4.0-3.0
    public class IDtdEntityInfoReflector
    {
        private readonly object @lock = new object();
        /// <summary>
        /// Set only after both properties are found; being volatile, a reader that sees true also
        /// sees the cached properties.
        /// </summary>
        private volatile bool _init;
        private PropertyInfo? _publicIdInfo;
        private PropertyInfo? _systemIdInfo;
        /// <summary>
        /// Guards the log so that repeated failed attempts to initialize write only one error.
        /// </summary>
        private bool didLog;

        public EntityWrapper? GetEntity( object dtdEntityInfo )
        {
            if ( !_init )
            {
                lock ( @lock )
                {
                    if ( !_init )
                    {
                        Initialize( dtdEntityInfo );
                    }
                }
            }

            EntityWrapper? entity = null;
            if ( _init )
            {
                // Values that are not strings, including nulls, become null ids through the "as
                // string" casts below.
                var publicIdObj = _publicIdInfo!.GetValue( dtdEntityInfo, null );
                var systemIdObj = _systemIdInfo!.GetValue( dtdEntityInfo, null );

                var publicId = publicIdObj as string;
                var systemId = systemIdObj as string;

                entity = new EntityWrapper( publicId, systemId );
            }

            return entity;
        }

        private void Initialize( object sampleObj )
        {
            var type = sampleObj.GetType();
            var propertyInfos = type.GetProperties( BindingFlags.NonPublic | BindingFlags.Instance );
            for ( int i = 0; i < propertyInfos.Length; ++i )
            {
                var pi = propertyInfos[i];
                // Matched by name suffix among non-public instance properties; if several names
                // end the same way, the last one in the array wins.
                if ( pi.Name.EndsWith( "PublicId" ) )
                {
                    _publicIdInfo = pi;
                }
                else if ( pi.Name.EndsWith( "SystemId" ) )
                {
                    _systemIdInfo = pi;
                }
            }
            // Returning without setting _init leaves discovery to be tried again on the next
            // GetEntity call.
            if ( _publicIdInfo == null )
            {
                LogIfNeeded( "Failed to find 'PublicId' field on type:" + type.Name );
                return;
            }
            if ( _systemIdInfo == null )
            {
                LogIfNeeded( "Failed to find 'SystemId' field on type:" + type.Name );
                return;
            }

            _init = true;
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
