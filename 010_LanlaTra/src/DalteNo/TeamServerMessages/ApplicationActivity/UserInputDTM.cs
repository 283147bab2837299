using Telrario.ApiResponses.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ApplicationActivity
{
	/// <summary>
	/// Data model for a user input event sent to Telrario's managed service.
	/// </summary>
	[DataContract]
	public record UserInputDTM
	{
		/// <summary>
		/// If true, this user input was suspected to be an actual attempted hack.
		/// </summary>
		[DataMember( Name = "confirmedAttack" ) ]
		public bool ConfirmedAttack
		{
			get;
			set;
		}

		/// <summary>
		/// If true, this input was sufficiently altered or removed by rule processing.
		/// </summary>
		[DataMember( Name = "effective" ) ]
		public bool Effective
		{
			get;
			set;
		}

		/// <summary>
		/// If true, this input was at least scanned by rule processing.
		/// </summary>
		[DataMember( Name = "applicable" ) ]
		public bool Applicable
		{
			get;
			set;
		}

		/// <summary>
		/// The rules, if any, that triggered on parsing the user input.
		/// </summary>
		[DataMember( Name = "filters" ) ]
		public List<string> Filters
		{
			// May be null rather than empty when no rule triggered, since nothing here initializes
			// it.
			get;
			set;
		}

		/// <summary>
		/// The name of the input, if any. E.g. for a parameter, the name is the parameter key.
		/// </summary>
		[DataMember( Name = "name" ) ]
		public string Name
		{
			get;
			set;
		}

		/// <summary>
		/// The value of the input, if any. E.g. for a parameter, the value is the parameter value.
		/// </summary>
		[DataMember( Name = "value" ) ]
		public string Value
		{
			get;
			set;
		}

		/// <summary>
		/// The type of the input, such as parameter or URL path.
		/// </summary>
		[DataMember( Name = "type" ) ]
		public UserInputType Type
		{
			get;
			set;
		}

		/// <summary>
		/// The type of document being posted, if any.
		/// </summary>
		[DataMember( Name = "documentType" ) ]
		public UserInputDocumentType DocumentType
		{
			// Defaults to NORMAL so an input that is not part of a posted document needs no
			// explicit setting.
			get;
			set;
		} = UserInputDocumentType.NORMAL;

		/// <summary>
		/// The path to the document, if applicable.
		/// </summary>
		[DataMember( Name = "documentPath" ) ]
		public string DocumentPath
		{
			get;
			set;
		}

		/// <summary>
		/// The timestamp of when the input was gathered. Defaults to the current UTC time.
		/// </summary>
		[DataMember( Name = "time" ) ]
		public DateTime Time
		{
			// Set when the instance is created, not when it is sent, so building the object ahead
			// of time shifts the recorded time.
			get;
			set;
		} = DateTime.UtcNow;

		/// <summary>
		/// Returns the part of the input that carries the attack vector, depending on <see cref="Type"/>.
		/// </summary>
		/// <returns>The name for name-type inputs; otherwise the value.</returns>
		public string GetVector()
		{
			// Name-type inputs (multipart filename, multipart name, cookie name, multipart field
			// name) carry the attack in the key, so the name is returned; every other type,
			// including ones added later, falls through to the value.
			return Type switch
			{
				UserInputType.MULTIPART_FILENAME
				or UserInputType.MULTIPART_NAME => Name,
				UserInputType.COOKIE_NAME => Name,
				UserInputType.MULTIPART_FIELD_NAME => Name,
				_ => Value,
			};
		}
	}
}
