namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
	/// <summary>
	/// Class describing a cache control instruction on a resource response
	/// </summary>
	/// <remarks>These are normally input as HTTP headers or META tags</remarks>
	public class CacheInstruction
	{
		/// <summary>
		/// The type of instruction such as "META tag" or "Header"
		/// </summary>
		private string _instructionType;
		public string InstructionType { get => _instructionType; set => _instructionType = value; }

		/// <summary>
		/// The name of the instruction
		/// </summary>
		///  <example>cache-control</example>
		private string _instructionName;
		public string InstructionName { get => _instructionName; set => _instructionName = value; }

		/// <summary>
		/// The value of the instruction
		/// </summary>
		///  <example>no-cache</example>
		private string _value;
		public string Value { get => _value; set => _value = value; }

		/// <summary>
		/// constructor to set required properties
		/// </summary>
		public CacheInstruction(string instructionType, string instructionName, string value)
		{
			InstructionType = instructionType;
			InstructionName = instructionName;
			Value = value;
		}
	}
}
