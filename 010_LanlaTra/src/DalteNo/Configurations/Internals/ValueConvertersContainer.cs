using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations.Internals.ValueConverters;

namespace DalteNo.Configurations.Internals
{
	/// <summary>
	/// Stores all of the IValueConverters in the application.
	///
	/// Important: There should only be *one* instance of this class across the app.
	/// </summary>
	public class ValueConvertersContainer : IValueConvertersContainer
	{
		private readonly IReadOnlyDictionary<Type, IValueConverter> _converters;

		public ValueConvertersContainer(IEnumerable<IValueConverter> converters)
		{
			// ToDictionary throws ArgumentException if two converters share a Format, so each type
			// maps to exactly one converter.
			_converters = converters.ToDictionary(x => x.Format, x => x);
		}

		public object GetDefaultValue(Type requestedFormat)
		{
			// An unregistered type throws instead of returning null.
			if (!_converters.TryGetValue(requestedFormat, out var converter))
			{
				throw new Exception($"No value converters found for type {requestedFormat.FullName}, no default value could be generated.");
			}

			return converter.GetDefaultValue();
		}

		/// <summary>
		/// Converts a setting's text to the requested type with the converter registered for it;
		/// false when the text does not parse. An unregistered type throws.
		/// </summary>
		public bool TryConvert(Type requestedFormat, string value, out object result)
		{
			if (!_converters.TryGetValue(requestedFormat, out var converter))
			{
				throw new Exception($"No value converters found for type {requestedFormat.FullName} to convert value {value ?? "(null)"}.");
			}

			return converter.TryConvert(value, out result);
		}
	}
}
