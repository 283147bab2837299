using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using DalteNo;
using DalteNo.Utilities;

namespace LanlaTra.Sensors.BodyParsing
{
	/// <summary>
	/// Caches per type the properties and fields worth walking during body parsing.
	/// </summary>
	public static class PropAndFieldInfoCache
	{
		//
		// Cache of reflected properties and fields per type, used for body parsing
		//
		private static IConcurrentDictionary<Type, PropAndFieldInfo> _cache = null;

		//
		// Cache of reflected properties and fields per object graph path and type
		//
		private static IConcurrentDictionary<Tuple<string, Type>, PropAndFieldInfo> _pathCache = null;

		private static BindingFlags _fieldBindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		/// <summary>
		/// The field flags include non-public members, so private state is reflected as well.
		/// </summary>
		private static BindingFlags _propertyBindingFlags = _fieldBindingFlags | BindingFlags.GetProperty;

		public static void Initialize(IDataStructureFactory dataStructureFactory)
		{
			// Only the first Initialize call creates the cache. The check is not locked.
			if (_cache == null)
			{
				_pathCache = dataStructureFactory.BuildConcurrentDictionary<Tuple<string, Type>, PropAndFieldInfo>();
				_cache = dataStructureFactory.BuildConcurrentDictionary<Type, PropAndFieldInfo>();
			}
		}


		/// <summary>
		/// Get all (public/instance) properties and fields for the specified type
		/// </summary>
		/// <param name="objectGraphPath">This is used now in the ProtectOn engine to get a full objectGraphPath for the property/field</param>
		/// <param name="type">The type to inspect</param>
		/// <returns></returns>
		public static PropAndFieldInfo GetPropAndFieldInfoForType(string objectGraphPath, Type type)
		{
			// Types from dynamic (emitted) assemblies are never cached, so collectible types are
			// not kept alive by the cache.
			if (_cache == null || _pathCache == null || type.Assembly.ManifestModule is ModuleBuilder)
			{
				return BuildPropAndFieldInfoForType(objectGraphPath, type);
			}

			// The cache key is the path together with the type, so each path gets its own infos.
			return _pathCache.GetOrAdd(Tuple.Create(objectGraphPath, type), (value) =>
			{
				return BuildPropAndFieldInfoForType(objectGraphPath, type);
			});
		}

		private static PropAndFieldInfo BuildPropAndFieldInfoForType(
			string objectGraphPath,
			Type type)
		{
			var propAndFieldInfo = new PropAndFieldInfo();

			// PROPERTIES
			var properties = type.GetProperties(_propertyBindingFlags);

			if (properties.Length > 0)
			{
				var temp = new List<TelrarioPropInfo>();

				for (var i = 0; i < properties.Length; i++)
				{
					var p = properties[i];

					if (!TypeReflection.ShouldTypeBeAnalyzed(p.PropertyType))
					{
						continue;
					}

					temp.Add(new TelrarioPropInfo(objectGraphPath, type.Name, p));
				}

				if (temp.Count > 0)
				{
					propAndFieldInfo.Properties = temp;
				}
			}

			// FIELDS
			var fields = type.GetFields(_fieldBindingFlags);

			if (fields.Length > 0)
			{
				var temp = new List<TelrarioFieldInfo>();

				for (var i = 0; i < fields.Length; i++)
				{
					FieldInfo f = fields[i];

					// Compiler-generated backing fields are skipped because their properties
					// already cover the same values.
					if (!TypeReflection.ShouldTypeBeAnalyzed(f.FieldType) || f.Name.Contains("k__BackingField"))
					{
						// Indicates the field type should/cannot be cached
						continue;
					}

					temp.Add(new TelrarioFieldInfo(objectGraphPath, type.Name, f));
				}

				if (temp.Count > 0)
				{
					propAndFieldInfo.Fields = temp;
				}

			}

			// Properties or Fields stay null, not empty, when nothing qualifies.
			return propAndFieldInfo;
		}
	}
}
