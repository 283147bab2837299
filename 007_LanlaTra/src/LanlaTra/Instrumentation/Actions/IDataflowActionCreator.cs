/*
 * Declares turning one policy Rule into an IDataflowAction.
 */
using LanlaTra.Instrumentation.Policy;

namespace LanlaTra.Instrumentation.Actions
{
	public interface IDataflowActionCreator
	{
		IDataflowAction MakeActionFromRule(Rule rule);
	}
}
