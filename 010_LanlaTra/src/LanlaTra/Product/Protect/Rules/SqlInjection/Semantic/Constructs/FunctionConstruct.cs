using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;
using System.Collections.Generic;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Constructs
{
	/// <summary>
	/// Represents a SQL function.
	/// </summary>
	/// <seealso cref="ISqlConstruct" />
	public class FunctionConstruct : ISqlConstruct
	{
		/// <summary>
		/// Gets or sets the traits of this function.
		/// </summary>
		/// <value>
		/// The traits.
		/// </value>
		public ICollection<FunctionTrait> Traits { get; set; } = new HashSet<FunctionTrait>();

		/// <summary>
		/// Gets or sets the name of the function.
		/// </summary>
		/// <value>
		/// The name of the function.
		/// </value>
		public string FunctionName { get; set; }

		/// <summary>
		/// Gets or sets the name of the schema.
		/// </summary>
		/// <value>
		/// The name of the schema.
		/// </value>
		public string SchemaName { get; set; }

		/// <summary>
		/// Gets or sets the name of the database.
		/// </summary>
		/// <value>
		/// The name of the database.
		/// </value>
		public string DatabaseName { get; set; }

		/// <summary>
		/// Gets or sets the name of the server.
		/// </summary>
		/// <value>
		/// The name of the server.
		/// </value>
		public string ServerName { get; set; }

		/// <inheritdoc />
		public FindingContext Context { get; set; }
	}
}
