/*
 * Carries one named input value and the input kind it was tagged with, which the constructor fills
 * in.
 */
using DalteNo.TeamServerMessages.ApplicationActivity;
namespace LanlaTra.Protect.StructuredDataParsing {
	using DalteNo.TeamServerMessages.ApplicationActivity;

    public class StructuredDataInputPart {
		public string Name { get; set; }
		public string Value { get; set; }
		/// <summary>
		/// The XML or JSON parser sets this, or BODY when the content type names neither.
		/// </summary>
		public UserInputType Type { get; set; }

		public StructuredDataInputPart(string name, string value, UserInputType type) {
			Name = name;
			Value = value;
			Type = type;
		}
	}
}
