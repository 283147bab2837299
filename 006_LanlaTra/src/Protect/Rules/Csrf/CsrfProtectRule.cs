using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using LanlaTra.Sensors;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System;
using NLog;
using LanlaTra.Sensors.Loggers;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Shared.DataMasking;
using LanlaTraNetFramework.Sensors;

namespace LanlaTra.Protect.Rules.Csrf
{
    public class CsrfProtectRule
    {
        public const string RuleId = "csrf";
        private readonly ProtectionMode _mode;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IDataMaskingManager _dataMaskingManager;

        public CsrfProtectRule(ProtectionMode mode, IProtectSampleRecorder sampleRecorder, IDataMaskingManager dataMaskingManager)
        {
            _mode = mode;
            _sampleRecorder = sampleRecorder;
            _dataMaskingManager = dataMaskingManager;
        }

        /// <summary>
        /// The conditional checks occur in a strict order:
        /// The session token must not be null,
        /// the request must have properties (ie, it's valid),
        /// the request must meet certain conditions identified in ShouldValidateToken()
        /// The tokens list must contain the proper token no matter what it is
        /// the tokens list can't contain anything else, only then will the rule fail validation
        /// </summary>
        public void Validate(RequestContext request)
        {
            // With no session token, nothing can be compared, so validation is skipped entirely.
            if (!String.IsNullOrEmpty(request.CsrfContext.SessionToken))
            {
                if (!CsrfHelper.ShouldValidateToken(request))
                {
                    return;
                }
                List<string> tokens = request.GetParameterValues(CsrfHelper.CSRF_TOKEN);
                ValidateToken(request.CsrfContext.SessionToken, tokens, request);
            }
        }

        /// <summary>
        /// This method is meant to check for the session token value and report back if protect rule is
        /// required. If the token value is not correctly set, we report the issue and if the server is in blocking
        /// mode, the message indicates the response is being "blocked".
        /// </summary>
        /// <param name="validToken">Token value that matches the current session and is expected to be in every request</param>
        /// <param name="tokens">List of tokens that are either stored inside Headers or in Parameters</param>
        /// <param name="request"></param>
        public void ValidateToken(string validToken, List<string> tokens, RequestContext request)
        {
            // Passes only when every submitted token equals the session token. A missing list, a
            // list without it, or any extra differing value such as ["abc", "xyz"] against "abc"
            // all fail.
            if (tokens == null || !tokens.Contains(validToken) || TokenListContainsInvalidTokens(validToken, tokens))
            {
                ReportAttack(validToken, tokens, request);

                if (_mode == ProtectionMode.BLOCK_AT_PERIMETER || _mode == ProtectionMode.BLOCK)
                {
                    var e = new AttackBlockedException("Bad CSRF verification token. Response blocked.");
                    // The exception is stored on the context before it is thrown, so later stages
                    // can still see the block if something catches the throw.
                    request.ProtectContext.PendingBlockException = e;
                    throw e;
                }
            }
            return;
        }

        private static bool TokenListContainsInvalidTokens(string validToken, List<string> tokens)
        {
            // An empty list returns false, but that case has already failed the Contains check in
            // ValidateToken.
            foreach (string token in tokens)
            {
                if (token != validToken)
                {
                    return true;
                }
            }
            return false;
        }

        private void ReportAttack(string validToken, List<string> tokens, RequestContext requestContext)
        {
            // Reporting failures are logged rather than rethrown, so a failed report never stops
            // the blocking exception that follows.
            try
            {
                ProtectRuleSampleDTM sample = new ProtectRuleSampleDTM();

                CsrfDetailsDTM details = new CsrfDetailsDTM
                {
                    TokenName = CsrfHelper.CSRF_TOKEN,
                    ExpectedValue = validToken,
                    // In the event there's a bogus token, we report back
                    // the first value. If there aren't any values, we
                    // report back null and it just means there weren't any
                    // issues only a missing token. A null values are
                    // suppressed in details during JSON serialization
                    TokenPresented = tokens != null && tokens.Count > 0 ? tokens[0] : null
                };

                sample.Details = new JRaw(JsonUtil.SerializeObject(details));

                // Both blocking modes count as blocked. Every other mode is only reported.
                bool blocked = _mode == ProtectionMode.BLOCK || _mode == ProtectionMode.BLOCK_AT_PERIMETER;

                sample.Blocked = blocked;

                sample.Input = new UserInputDTM
                {
                    Type = UserInputType.JSON,
                    Value = requestContext.GetEncodedPostBody(_dataMaskingManager),
                    DocumentType = UserInputDocumentType.UNDEFINED,
                    Time = DateTime.UtcNow,
                    ConfirmedAttack = true
                };

                sample.Timestamp = new ProtectRuleSampleTimestamp(sample.Input.Time);

                RuleAttackResult result = blocked ? RuleAttackResult.BLOCKED : RuleAttackResult.EXPLOITED;

                _sampleRecorder.RecordSample(requestContext, RuleId, sample, result, true);
            }
            catch (Exception e)
            {
                Logging.LogError($"Error reporting CSRF attack: {e}");
            }
        }
    }
}
