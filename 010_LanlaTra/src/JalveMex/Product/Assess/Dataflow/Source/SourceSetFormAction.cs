using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Product.Assess.Dataflow.Source
{
	/// <summary>
	/// An action that is capable of handling form collections and creating sources off
	/// the form passed as the first parameter.
	/// </summary>
	public class SourceSetFormAction : IDataflowAction
	{
		private readonly FormCollectionProcessor _formProcessor;
		
		/// <summary>
		/// Creates a new instance of <see cref="SourceSetFormAction"/>
		/// </summary>
		public SourceSetFormAction(FormCollectionProcessor formProcessor)
		{
			_formProcessor = formProcessor;
		}

		/// <summary>
		/// Search for a form as the first parameter
		/// </summary>
		/// <param name="context">The dataflow context for the given
		/// operation.</param>
		public void Execute(ref DataflowContext context)
		{
			// A null or empty parameter list is a no-op rather than an error.
			if (context.ParamArray is null || context.ParamArray.Length < 1) {
				return;
			}
			// Anything other than an IFormCollection in the first slot is ignored silently.
			if (!(context.ParamArray[0] is IFormCollection collection)) return;
			_formProcessor.Process(collection);
		}

	}
}
