using DalteNo.Logs;
using System;
using System.Reflection;
using LanlaTra.Product.Protect.Rules.Xxe;

namespace LanlaTra.Protect.Rules.Xxe
{
    public class SchemaEntityClr2Reflector
    {
        private readonly Object _initLock = new Object();
        private volatile bool _initialized;

        // entity object instance - 2.0 wrapper around XmlSchemaExternal
        private FieldInfo _urlField;

        private bool _errorLogged;

        // method that calls reflected stuff, where it is found via a compile time dependency by the XXEProtectRule
        public EntityWrapper GetEntity(Object schemaEntity)
        {
            if (!_initialized)
            {
                lock (_initLock)
                {
                    if (!_initialized)
                    {
                        // If the first instance was null, Initialize returns early and the next
                        // call tries again.
                        Initialize(schemaEntity);
                    }
                }
            }

            EntityWrapper entity = null;

            // On failure this returns null, and callers must handle a null entity.
            if (!_initialized || schemaEntity == null)
            {
                return entity;
            }

            Object url = _urlField.GetValue(schemaEntity);
            if (url != null)
            {
                // The schema entity has no public id here, so an empty string is used for it.
                entity = new EntityWrapper(String.Empty, url.ToString());
            }

            return entity;
        }

        private void Initialize(Object schemaEntity)
        {
            if (schemaEntity == null)
            {
                return;
            }

            Type entityType = schemaEntity.GetType();

            // The field of interest is on the instance type...
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;

            // Grab the field of interest. It only exists in 2.0
            _urlField = entityType.GetField("url", flags);

            // bail with error log if we couldn't find it
            if (_urlField == null)
            {
                LogInitError("Failed to find 'url' field on SchemaEntity type");
                return;
            }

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
