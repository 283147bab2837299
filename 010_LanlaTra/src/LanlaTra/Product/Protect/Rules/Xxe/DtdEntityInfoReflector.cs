/*
 * Reads the public and system identifiers from a DTD entity object through non-public properties
 * found by reflection, and returns them as an EntityWrapper. The property lookup happens once,
 * under a lock, using the type of the first object passed in. The cached PropertyInfos are then
 * reused for every later object, so all objects must be of that type. If either property is
 * missing, lookup is retried on each call, null is returned, and the error is logged only once.
 */
using System;
using System.Reflection;
using NLog;
using DalteNo.Logs;

namespace LanlaTra.Product.Protect.Rules.Xxe
{
    /// <summary>
    /// Wrapper entity class for dtdEntityInfo
    /// </summary>
    public class EntityWrapper
    {
        /// <summary>
        /// Values come from the reflected properties via an "as string" cast, so they are null when
        /// the underlying value is null or not a string.
        /// </summary>
        public string PublicId { get; set; }
        public string SystemId { get; set; }

        public EntityWrapper(string publicId, string systemId)
        {
            PublicId = publicId;
            SystemId = systemId;
        }
    }

    /// <summary>
    /// DtdEntityInfoReflector class that uses reflection
    /// to get private properties from a dtdEntityInfo object ref.
    /// </summary>
    public class DtdEntityInfoReflector : IDtdEntityInfoReflector
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(DtdEntityInfoReflector));

        private readonly object _initLock = new object();
        private volatile bool _initialized;

        private PropertyInfo _publicIdProperty;
        private PropertyInfo _systemIdProperty;

        private bool _errorLogged;

        /// <inheritdoc />
        public EntityWrapper GetEntity(object dtdEntityInfo)
        {
            // Double-checked locking. The volatile flag lets initialized callers skip the lock,
            // and the second check inside stops two threads from initializing at once.
            if (!_initialized)
            {
                lock (_initLock)
                {
                    if (!_initialized)
                    {
                        Initialize(dtdEntityInfo);
                    }
                }
            }

            // Initialization can fail when a property is not found, which leaves the flag false.
            // The caller then gets null, and the next call tries again.
            if (!_initialized)
            {
                return null;
            }

            var publicId = _publicIdProperty.GetValue(dtdEntityInfo, null) as string;
            var systemId = _systemIdProperty.GetValue(dtdEntityInfo, null) as string;

            return new EntityWrapper(publicId, systemId);
        }

        /// <summary>
        /// Initializes the specified DTD entity information object.
        /// </summary>
        /// <param name="dtdEntityInfo">The DTD entity information.</param>
        private void Initialize(object dtdEntityInfo)
        {
            var type = dtdEntityInfo.GetType();

            // Properties are matched by name suffix, and a later match replaces an earlier one. A
            // name ending in "PublicId" is never considered for SystemId.
            foreach (var p in type.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (p.Name.EndsWith("PublicId"))
                {
                    _publicIdProperty = p;
                }
                else if (p.Name.EndsWith("SystemId"))
                {
                    _systemIdProperty = p;
                }
            }

            if (_publicIdProperty == null)
            {
                LogInitError("Failed to find 'PublicId' field on type:" + type.Name);
                return;
            }

            if (_systemIdProperty == null)
            {
                LogInitError("Failed to find 'SystemId' field on type:" + type.Name);
                return;
            }

            // Set only after both properties are stored, so no thread past the unlocked check sees
            // a half-filled cache.
            _initialized = true;
        }

        private void LogInitError(string msg)
        {
            // Called only from Initialize, which runs inside the lock, so repeated failed retries
            // write the error only once.
            if (_errorLogged)
            {
                return;
            }

            Logger.Error(msg);
            _errorLogged = true;
        }
    }
}
