using System.Collections.Generic;
using System.Text;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Reporting.HashStrategies
{
    /// <summary>
    /// Hash text is the rule id, then the request location and method, then the crypto algorithm
    /// name. No separators are added.
    /// </summary>
    public class CryptoHashStrategy : IHashStrategy
    {
        private readonly HashDataHelper _hashDataHelper = new HashDataHelper();

        /// <inheritdoc />
        public string CreateHashData(FindingSensors finding, RequestData request, RequestActivity requestActivity)
        {
            var sb = new StringBuilder(128);
            sb.Append(finding.RuleId);
            _hashDataHelper.AddRequestData(request, requestActivity, sb);
            sb.Append(DetermineAlgorithmName(finding.Events));
            return sb.ToString();
        }

        // Source Name for crypto is the first string literal passed to the factory.
        private string DetermineAlgorithmName(IReadOnlyList<AssessEvent> findingEvents)
        {
            // find the crypto type name from the event the vulnerability was based on.  should only be 1 unless we have a nested crypto problem
            var cryptoEvent = findingEvents[0];
            // With no first argument the signature stands in, so such findings group by the call
            // site instead of by algorithm.
            if (cryptoEvent.Args == null
                || (cryptoEvent.Args.Length == 0 || cryptoEvent.Args[0] == null))
            {
                // the cryptoEvent arg should exist with the constructor for Creating crypto instances. If it's missing, then the crypto event has no name to keep.
                return cryptoEvent.Signature; 
            }
            return cryptoEvent.Args[0].Value;
        }
    }
}
