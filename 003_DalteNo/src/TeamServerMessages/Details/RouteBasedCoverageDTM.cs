using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ProtoBuf;

namespace DalteNo.TeamServerMessages.Details
{
    /// <summary>
    /// Coverage for one route signature; Count is updated atomically so several request threads can
    /// record hits at once.
    /// </summary>
    [DataContract()]
    [ProtoContract]
    public class RouteBasedCoverageDTM
    {
        /// <summary>
        /// Observations is set by its initializer before any constructor body runs, so both
        /// constructors below can add to it directly.
        /// </summary>
        public RouteBasedCoverageDTM() { }

        //A RouteDefintion with a single verb and a single URL.
        public RouteBasedCoverageDTM(string signature, string framework, string verb, string url)
        {
            Signature = signature;
            Count = 0;
            Framework = framework;
            Observations.Add(new RoutedBasedCoverageObservationDTM
            {
                Url = url,
                Verb = verb
            });
        }

        //A RouteDefintion with a single verb and multiple URLs.
        public RouteBasedCoverageDTM(string signature, string framework, string verb, List<string> urls)
        {
            Signature = signature;
            Count = 0;
            Framework = framework;

            foreach (String url in urls)
            {
                Observations.Add(new RoutedBasedCoverageObservationDTM
                {
                    Url = url,
                    Verb = verb
                });
            }
        }

        /// <summary>
        /// adds an observation with the specified verb and URL up to a maxim of 5 distinct observations
        /// </summary>
        /// <param name="verb"></param>
        /// <param name="url"></param>
        /// <param name="incrementCount"></param>
        public void AddObservation(string verb, string url, bool incrementCount = true)
        {
            lock (Observations)
            {
                if (Observations.Count < 5 && !string.IsNullOrEmpty(url) && !Observations.Exists(o => o.Verb == verb && o.Url == url))
                {
                    Observations.Add(new RoutedBasedCoverageObservationDTM
                    {
                        Url = url,
                        Verb = verb
                    });
                }
            }

            // Count goes up even when the observation was rejected, e.g. a sixth distinct URL
            // leaves 5 observations but still raises Count by one.
            if (incrementCount)
            {
                System.Threading.Interlocked.Increment(ref _count);
            }
        }

        [DataMember(Name = "signature")]
        [ProtoMember(1)]
        public string Signature { get; set; }

        [DataMember(Name = "count")]
        [ProtoMember(2)]
        public int Count
        {
            get { return _count; }
            // Exchange keeps a reset visible to threads calling Interlocked.Increment; the getter
            // reads the field directly.
            set { System.Threading.Interlocked.Exchange(ref _count, value); }
        }

        /// <summary>
        /// Count is what gets serialized; this field is only its atomic backing store.
        /// </summary>
        [IgnoreDataMember()]
        private int _count = 0;

        /// <summary>
        /// Captures the framework that reported the route observations
        /// </summary>
        [IgnoreDataMember()]
        public string Framework { get; set; }

        /// <summary>
        /// tracks whether an observation has been reported to the server yet or not
        /// </summary>
        [IgnoreDataMember()]
        public bool Reported { get; set; }

        [DataMember(Name = "observations")]
        [ProtoMember(3)]
        public List<RoutedBasedCoverageObservationDTM> Observations { get; set; } = new List<RoutedBasedCoverageObservationDTM>();
    }
}
