/*
 * Plain holder for three integer sampling values, with no behavior of its own.
 */
namespace DalteNo.TeamServerMessages
{
    public class SamplingConfigCustomProperty
    {
        public int BaseLine { get; set; }
        public int Frequency { get; set; }
        public int Window { get; set; }
    }
}
