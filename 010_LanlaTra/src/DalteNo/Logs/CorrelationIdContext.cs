/*
 * Holds the current correlation id in an AsyncLocal, so each async flow sees its own value and
 * child flows inherit it.
 */
using System.Threading;

namespace DalteNo.Logs
{
    public class CorrelationIdContext
    {
        private static readonly AsyncLocal<CorrelationId> CurrentCorrelationId = new AsyncLocal<CorrelationId>();

        public static CorrelationId Current
        {
            get { return CurrentCorrelationId.Value; }
            set { CurrentCorrelationId.Value = value; }
        }
    }
}
