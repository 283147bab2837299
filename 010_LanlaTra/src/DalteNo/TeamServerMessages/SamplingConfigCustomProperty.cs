/*
 * Plain holder for sampling baseline, frequency and window, with no serialization attributes.
 */
using DalteNo.TeamServerMessages;

namespace DalteNo.TeamServerMessages
{
    public class SamplingConfigCustomProperty
    {
        public int BaseLine { set; get; }
        public int Frequency { set; get; }
        public int Window { set; get; }
    }
}
