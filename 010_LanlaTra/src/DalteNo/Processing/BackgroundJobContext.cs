/*
 * Carries a flag a job sets to stop any further execution.
 */
namespace DalteNo.Processing
{
	
	
public class BackgroundJobContext
{
	public bool IsFurtherExecutionSuppressed { get; private set; }


	public void SuppressFurtherExecution()
	{
		IsFurtherExecutionSuppressed = true;
	}
}


}
