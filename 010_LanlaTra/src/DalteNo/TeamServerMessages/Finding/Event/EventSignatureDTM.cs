using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.TeamServerMessages.Finding;

namespace DalteNo.TeamServerMessages.Finding.Event {

	/// <summary>
	/// Class that represents various data about the event.
	/// </summary>
	[DataContract]
	public class EventSignatureDTM 
		{
		/// <summary>
		/// A string that uniquely identifies the method
		/// </summary>
		[DataMember(Name = "signature")]
		public string Signature {get;set;}

		/// <summary>
		/// The string representation of the return type
		/// </summary>
		[DataMember(Name = "returnType")]
		public string ReturnType {get;set;}

		/// <summary>
		/// The class name
		/// </summary>
		[DataMember(Name = "className")]
		public string ClassName {get;set;}

		/// <summary>
		/// The method name
		/// </summary>
		[DataMember(Name = "methodName")]
		public string MethodName {get;set;}

		/// <summary>
		/// A list of strings that represent the argument types
		/// </summary>
		[DataMember(Name = "argTypes")]
		public List<string> ArgTypes {get;set;}

		/// <summary>
		/// a boolean value indicating if the method was a constructor
		/// </summary>
		[DataMember(Name = "constructor")]
		public bool Constructor {get; set;}

		/// <summary>
		/// a boolean value indicating if the method returns void
		/// </summary>
		[DataMember(Name = "voidMethod")]
		public bool VoidMethod {get;set;}

		/// <summary>
		/// An int representing the method modifiers, such as public
		/// </summary>
		[DataMember(Name = "flags")]
		public int Flags {get;set;}

		/// <summary>
		/// An enum internally used that represents the method type
		/// </summary>
		[DataMember(Name = "expressionType")]
		public EventExpressionTypeDTM ExpressionType {get;set;}

		/// <summary>
		/// The operator if expression type is operator
		/// </summary>
		[DataMember(Name = "operator")]
		public string Operator {get;set;}

		/// <summary>
		/// Strings and the argument list start empty rather than null, so a default signature
		/// serializes as empty values and ArgTypes can be added to without a null check. Signature
		/// and Operator are not set here and stay null until assigned.
		/// </summary>
		public EventSignatureDTM() {
			ReturnType = "";
			ClassName = "";
			MethodName = "";
			ArgTypes = new List<string>();
		}
    
   }
}
