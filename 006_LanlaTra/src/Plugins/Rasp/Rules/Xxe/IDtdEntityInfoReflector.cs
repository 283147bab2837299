/*
 * Reads the public and system identifiers of a DTD entity object through reflection and wraps them
 * in an EntityWrapper. On the first call, GetEntity looks up the matching non-public properties on
 * the object's runtime type under a lock and caches them. Later calls reuse the cached
 * PropertyInfo objects, so every object passed in is expected to have that same type.
 */
using System;
using System.Reflection;
using DalteNo.Utilities;

namespace LanlaTra.Plugins.Rasp.Rules.Xxe
{
    public class IDtdEntityInfoReflector
    {
		/// <summary>
		/// Volatile so the unlocked first check in GetEntity sees the value written inside the
		/// lock. It stays false after a failed lookup, so each later call retries Initialize.
		/// </summary>
		private volatile bool _initialized = false;
		private PropertyInfo _publicIdProperty;
		private PropertyInfo _systemIdProperty;
		private object _initLock = new object();
		private bool _errorLogged = false;
		
		public EntityWrapper GetEntity(object dtdEntityInfo)
		{
			if (this._initialized == false) 
			{
				lock (this._initLock)
				{
					if (this._initialized == false)
					{
						this.Initialize(dtdEntityInfo);
					}
				}
			}

			EntityWrapper entityWrapper = null;
			if (this._initialized == true)
			{
				var publicId = this._publicIdProperty.GetValue(dtdEntityInfo, null);
				var systemId = this._systemIdProperty.GetValue(dtdEntityInfo, null);
				
				string publicStr = publicId as string;
				string systemStr = systemId as string;
				entityWrapper = new EntityWrapper(publicStr, systemStr);
			}

			return entityWrapper;
		}

		private void Initialize(object dtdEntityInfo)
		{
			Type dtdInfoType = dtdEntityInfo.GetType();

			BindingFlags bindings = (BindingFlags.Instance | BindingFlags.NonPublic);
			var properties = dtdInfoType.GetProperties(bindings);
			foreach (var property in properties)
			{
				// Properties are matched by name suffix; if several end in the same suffix, the
				// last one listed wins.
				if (property.Name.EndsWith("PublicId"))
				{
					this._publicIdProperty = property;
				}
				else if (property.Name.EndsWith("SystemId"))
				{
					this._systemIdProperty = property;
				}
			}

			if (this._publicIdProperty == null)
			{
				this.LogInitError("Failed to find 'PublicId' field on type:" + dtdInfoType.Name);
				return;
			}

			if (this._systemIdProperty == null)
			{
				this.LogInitError("Failed to find 'SystemId' field on type:" + dtdInfoType.Name);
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
