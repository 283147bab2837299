/*
 * Gets the system identifier of a schema entity object by reading its non-public 'url' field
 * through reflection. The field is looked up once, on the runtime type of the first non-null
 * entity, and then cached. A null entity neither initializes the lookup nor yields a result, so
 * the lookup is tried again on a later call.
 */
using System;
using System.Reflection;
using DalteNo.Utilities;

namespace LanlaTra.Plugins.Rasp.Rules.Xxe
{
    public class SchemaEntityClr2Reflector
    {
		private volatile bool _initialized = false;
		private FieldInfo _urlField;
		private object _initLock = new object();
		private bool _errorLogged = false;

		public EntityWrapper GetEntity(object schemaEntity)
		{
			if (this._initialized == false)
			{
				lock (this._initLock)
				{
					if (this._initialized == false)
					{
						this.Initialize(schemaEntity);
					}
				}
			}

			EntityWrapper entityWrapper = null;
			if (this._initialized == true && schemaEntity != null)
			{
				// ToString below turns the field value into the system id. A null value gives no
				// wrapper, so the caller gets null and skips the entity.
				var systemId = this._urlField.GetValue(schemaEntity);
				if (systemId != null)
				{
					// The old CLR2 SchemaEntity does not give access to public id field
					entityWrapper = new EntityWrapper(string.Empty, systemId.ToString());
				}
			}
			return entityWrapper;
		}

		private void Initialize(object schemaEntity)
		{
			if (schemaEntity == null) 
			{ 
				return; 
			}

			Type schemaEntityType = schemaEntity.GetType();

			BindingFlags bindings = (BindingFlags.Instance | BindingFlags.NonPublic);
			this._urlField = schemaEntityType.GetField("url", bindings);
			if (this._urlField == null)
			{
				this.LogInitError("Failed to find 'url' field on SchemaEntity type");
				return;
			}

			this._initialized = true;
		}

		private void LogInitError(string msg)
		{
			if (this._errorLogged == false)
			{
				Logging.LogError(msg);
				this._errorLogged = true;
			}
		}
    }
}
