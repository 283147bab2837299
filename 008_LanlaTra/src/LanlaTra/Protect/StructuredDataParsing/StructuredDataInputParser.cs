namespace LanlaTra.Protect.StructuredDataParsing {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Model.Http;
	using Common.TeamServerMessages.ApplicationActivity;
	using Sensors.BodyParsing;
	using Common.Configurations;

	public class StructuredDataInputParser : IStructuredDataInputParser, IDisposable {
		private readonly TypeReflection _typeReflection;
		private readonly IRequestContext _requestContext;
		private readonly IConfiguration _config;

		public StructuredDataInputParser(IRequestContext requestContext, IPropAndFieldInfoCache propAndFieldInfoCache, IConfiguration config) {
			_requestContext = requestContext;
			_typeReflection = new TypeReflection(propAndFieldInfoCache, config, false);
			_config = config;
		}

		#region IStructuredDataInputParser Implementation


		/// <summary>
		/// Parses the input string as XML and returns each value found in it.
		/// Nothing is returned when the input cannot be parsed.
		/// </summary>
		public IEnumerable<StructuredDataInputPart> ParseString(string inputData) {
			if(XmlDataParser.TryParseXmlInputs(inputData, out var inputs)) {
				foreach(var input in inputs) {
					yield return input;
				}
			}
		}

		/// <summary>
		/// Runs lazily: reflection and the content-type lookup happen on first enumeration, not at
		/// the call.
		/// </summary>
		public IEnumerable<StructuredDataInputPart> ParseModelObject(object modelObject, bool skipSafeData = true) {
			var processedModelPropertiesAndFields = _typeReflection.ProcessModelObject(modelObject, false, true);
			if(processedModelPropertiesAndFields.Count <= 0) {
				yield break;
			}

			var structuredType = UserInputType.BODY; // lets assume its a body just so we know for sure there was something in there if this is wrong
			var contentType = _requestContext.Current?.ContentType; // get the content type so that we can determine what type of binding took place

			// Matching is a case-sensitive substring test, and a content type with neither "xml"
			// nor "json" stays BODY.
			if (!string.IsNullOrEmpty(contentType) ) { // bodyparsing will have received this or else _typeReflection could not have been built
				if (contentType.Contains("xml"))
				{
					structuredType = UserInputType.XML_VALUE;
				} else if (contentType.Contains("json"))
				{
					structuredType = UserInputType.JSON_VALUE;
				}
			}

			foreach(var inputPart in processedModelPropertiesAndFields) {
				// A field holding XML is expanded into its own parts, which keep the type
				// XmlDataParser assigns rather than structuredType.
				if(XmlDataParser.TryParseXmlInputs(inputPart.Value, out var inputs)) {
					foreach(var input in inputs) {
						if (skipSafeData && IsSafe(input.Value)) continue;

						yield return input;
					}
				} else {
					if (skipSafeData && IsSafe(inputPart.Value)) continue;

					yield return new StructuredDataInputPart(inputPart.Name, inputPart.Value, structuredType);
				}
			}
		}

		/// <summary>
		/// Safe means null, empty, or under 15 characters that are all letters or digits. For
		/// example, "abc123" is skipped, while "abc 123" and a 15-digit number are not.
		/// </summary>
		static bool IsSafe(string xmlValue)
		{
			if (string.IsNullOrEmpty(xmlValue)) return true;
			if (xmlValue.Length >= 15) return false; // consider inputs with 15 or more chars to be dangerous

			// consider inputs with only characters, or only numbers or both to be safe
			return xmlValue.All(char.IsLetterOrDigit);
		}

		public void Dispose() {
			_typeReflection?.Dispose();
		}
		#endregion

	}
}
