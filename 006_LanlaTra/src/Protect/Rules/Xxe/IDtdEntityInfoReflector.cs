/*
 * Uses reflection to read public and system identifiers from a DTD entity object and returns them
 * as an EntityWrapper. The property lookup runs once, under a lock, using the type of the first
 * object passed in. That lookup is then reused for all later objects. If the lookup fails, every
 * call returns null and retries the lookup.
 */
using DalteNo.Logs;
using System;
using System.Reflection;

namespace LanlaTra.Protect.Rules.Xxe
{
    public class IDtdEntityInfoReflector
    {
        private readonly Object _initLock = new Object();
        /// <summary>
        /// Volatile so a thread that sees true outside the lock also sees the PropertyInfo fields
        /// written before it.
        /// </summary>
        private volatile bool _initialized;

        private PropertyInfo _publicIdProperty;
        private PropertyInfo _systemIdProperty;

        /// <summary>
        /// Limits error logging to the first failed lookup, because a failed lookup is retried on
        /// each call.
        /// </summary>
        private bool _errorLogged;

        // method that calls reflected stuff, where it is found via a compile time dependency by the XXEProtectRule
        public EntityWrapper GetEntity(Object dtdEntityInfo)
        {
            // Double-checked locking: the second test stops two racing threads from both running
            // Initialize.
            if (!_initialized)
            {
                lock (_initLock)
                {
                    if (!_initialized)
                    {
                        // The argument's runtime type defines which properties are cached, so it
                        // must be non-null while uninitialized.
                        Initialize(dtdEntityInfo);
                    }
                }
            }

            EntityWrapper entity = null;
            // Still false when Initialize could not find both properties; the method then returns
            // null.
            if (_initialized)
            {
                // The null index reads a non-indexed property. The cached PropertyInfo assumes
                // later objects share the first object's type.
                Object publicId = _publicIdProperty.GetValue(dtdEntityInfo, null);
                Object systemId = _systemIdProperty.GetValue(dtdEntityInfo, null);
                // A value that is not a string becomes null rather than throwing.
                string pubId = publicId as String;
                string sysId = systemId as String;
                entity = new EntityWrapper(pubId, sysId);
            }                                  
            return entity;
        }

        private void Initialize(Object dtdEntityInfo)
        {
            Type entityType = dtdEntityInfo.GetType();

            // find the PublicId and SystemIdProperties on the instance
            var allProperties = entityType.GetProperties(BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (PropertyInfo propInfo in allProperties)
            {
                // Matching by name suffix finds properties whose names end in PublicId or
                // SystemId; if several match, the last one enumerated wins.
                if (propInfo.Name.EndsWith("PublicId"))
                {
                    _publicIdProperty = propInfo;
                }
                else if (propInfo.Name.EndsWith("SystemId"))
                {
                    _systemIdProperty = propInfo;
                }
            }
           
            // bail with error log if we couldn't find properties
            if (_publicIdProperty == null)
            {
                // Returns without setting _initialized, so a later call retries the lookup.
                LogInitError("Failed to find 'PublicId' field on type:" + entityType.Name);
                return;
            }
            if (_systemIdProperty == null)
            {
                LogInitError("Failed to find 'SystemId' field on type:" + entityType.Name);
                return;
            }

            // Set only after both properties are stored, so readers never see the flag without
            // them.
            _initialized = true;
        }
        
        private void LogInitError(String msg)
        {
            if (!_errorLogged)
            {
                Logging.LogError(msg);
                _errorLogged = true;
            }
        }
    }
}
