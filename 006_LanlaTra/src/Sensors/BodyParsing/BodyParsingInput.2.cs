namespace LanlaTra.Sensors.BodyParsing
{
	/// <summary>
	/// This is a model of simple values as either strings or strings taken from chars.
	/// </summary>
	public class BodyParsingInput
	{
		/// <summary>
		/// The input type 
		/// </summary>
		public BodyParsingInputType InputType { get; set; }
		/// <summary>
		/// The original object this input was extracted from
		/// </summary>
		public string OriginalObject { get; set; }
		/// <summary>
		/// The object graph path for this input
		/// </summary>
		public string ObjectGraphPath { get; set; }
		/// <summary>
		/// The name of the object graph node, or field name.
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// The string representation of the field/property's value, a char converted to a string, or a value taken from a char array.
		/// </summary>
		public string Value { get; set; }
		/// <summary>
		/// The original object (char array) this input was extracted from
		/// </summary>
		public char[] CharArray { get; set; }

		/// <summary>
		/// BodyParsingInput constructor
		/// </summary>
		/// <param name="inputType">The type of input being submitted.</param>
		/// <param name="name">The name of the field.</param>
		/// <param name="objectGraphPath">The object graph path taken to arrive at this parameter.</param>
		public BodyParsingInput(BodyParsingInputType inputType, string name, string objectGraphPath)
		{
			// Value and CharArray are not set here. Callers fill them through the initializers.
			InputType = inputType;
			Name = name;
			ObjectGraphPath = objectGraphPath;
		}
	}
}
