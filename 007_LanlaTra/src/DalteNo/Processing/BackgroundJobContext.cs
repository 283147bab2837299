/*
 * Holds a one-way flag: SuppressFurtherExecution sets IsFurtherExecutionSuppressed to true, and
 * nothing here ever resets it.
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
