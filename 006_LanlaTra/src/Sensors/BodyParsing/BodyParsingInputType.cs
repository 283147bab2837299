namespace LanlaTra.Sensors.BodyParsing
{
	/// <summary>
	/// The possible types of inputs for body parsing methods
	/// </summary>
	public enum BodyParsingInputType
	{
		/// <summary>
		/// None is the default value of the enum, so a unset input type reads as None.
		/// </summary>
		None,
		String,
		CharArray
	}
}
