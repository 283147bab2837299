using DalteNo.Utilities;

namespace DalteNo.Config
{
	/// <summary>
	/// This is a helper class to centralize parsing for custom property values
	/// </summary>
	public class CustomPropertySelector
	{
		private string _value;

		/// <summary>
		/// Creates a custom property selector initialized with a value
		/// </summary>
		/// <param name="propertyValue"></param>
		public CustomPropertySelector(string propertyValue)
		{
			_value = propertyValue;
		}

		/// <summary>
		/// Indicates whether the custom property has an assigned value
		/// </summary>
		public bool HasValue { get { return _value != null; } }

		/// <summary>
		/// Returns the string representation of the property's value
		/// </summary>
		public override string ToString()
		{
			return _value;
		}

		/// <summary>
		/// Returns the boolean representation of the property's value. Defaults to value passed in if no valid value is found.
		/// </summary>
		/// <param name="defaultValue"></param>
		public bool ToBoolean(bool defaultValue)
		{
			if (_value == null)
			{
				return defaultValue;
			}

			if (!StringUtil.IsAffirmative(_value))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns the boolean representation of the property's value. Defaults to false if no valid value is found.
		/// </summary>
		public bool ToBoolean()
		{
			return ToBoolean(false);
		}

		/// <summary>
		/// Returns the int32 representation of the property's value. Defaults to 0 if no valid value is found.
		/// </summary>
		public int ToInt32()
		{
			return ToInt32(0);
		}

		/// <summary>
		/// Returns the int32 representation of the property's value. Defaults to value passed in if no valid value is found.
		/// </summary>
		/// <param name="defaultValue"></param>
		public int ToInt32(int defaultValue)
		{
			if (_value == null)
			{
				return defaultValue;
			}
			int val = defaultValue;
			if (int.TryParse(_value, out val))
			{
				return val;
			}
			return defaultValue;
		}
	}
}
