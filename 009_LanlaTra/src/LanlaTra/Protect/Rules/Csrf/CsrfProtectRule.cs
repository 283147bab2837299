using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.Internal.Configuration.Local;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Loggers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanlaTra.Protect.Rules.Csrf
{
    /// <summary>
    /// The CsrfProtectRule.
    /// </summary>
    public class CsrfProtectRule
    {
        /// <summary>
        /// The rule identifier.
        /// </summary>
        public const string RuleId = "csrf";

        /// <summary>
        /// The mode.
        /// </summary>
        private readonly ProtectionMode mode;

        /// <summary>
        /// The sample recorder.
        /// </summary>
        private readonly IProtectSampleRecorder sampleRecorder;
        private readonly IDataMaskingManager dataMaskingManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="CsrfProtectRule"/> class.
        /// </summary>
        /// <param name="mode">The mode.</param>
        /// <param name="sampleRecorder">The sample recorder.</param>
        public CsrfProtectRule(ProtectionMode mode, IProtectSampleRecorder sampleRecorder, IDataMaskingManager dataMaskingManager)
        {
            this.mode = mode;
            this.sampleRecorder = sampleRecorder;
            this.dataMaskingManager = dataMaskingManager;
        }

        /// <summary>
        /// Validates the specified request.
        /// </summary>
        /// <param name="request">The request.</param>
        public void Validate(RequestContext request)
        {
            // Without a session token there is nothing to compare against, so the request is not
            // checked at all.
            if (string.IsNullOrEmpty(request.CsrfContext.SessionToken))
            {
                return;
            }

            // CsrfHelper decides which requests are exempt; only requests it accepts are checked
            // against the session token.
            if (!CsrfHelper.ShouldValidateToken(request))
            {
                return;
            }

            var tokens = request.GetParameterValues("telrario.protect.csrf.token.name");

            this.ValidateToken(request.CsrfContext.SessionToken, tokens, request);
        }

        /// <summary>
        /// Validates the token.
        /// </summary>
        /// <param name="validToken">The valid token.</param>
        /// <param name="tokens">The tokens.</param>
        /// <param name="request">The request.</param>
        /// <exception cref="AttackBlockedException"></exception>
        public void ValidateToken(string validToken, List<string> tokens, RequestContext request)
        {
            // A null list, a list lacking the expected token, or any extra value that differs all
            // fail; duplicates of the valid token pass, so ["abc","abc"] against "abc" is accepted
            // but ["abc","xyz"] is not.
            if (tokens == null || 
                !tokens.Contains(validToken) || 
                HasInvalidTokens(validToken, tokens))
            {
                // Telemetry is recorded in every mode, so monitor-only modes still report the
                // attack and only the two blocking modes stop the request.
                this.AddTelemetry(validToken, tokens, request);
                if (mode == ProtectionMode.BLOCKING ||
                    mode == ProtectionMode.BLOCK_AT_PERIMETER)
                {
                    var blockedException = new AttackBlockedException("Bad CSRF verification token. Response blocked.");
                    // The exception is stored on the protect context before it is thrown, so later
                    // processing of this request can still see the block if the throw is caught
                    // further up.
                    request.ProtectContext.PendingBlockException = blockedException;
                    throw blockedException;
                }
            }
        }

        /// <summary>
        /// Determines whether any presented token differs from the valid token.
        /// </summary>
        /// <param name="validToken">The valid token.</param>
        /// <param name="tokens">The tokens.</param>
        /// <returns><c>true</c> if a token differs from the valid token.</returns>
        private static bool HasInvalidTokens(string validToken, List<string> tokens)
        {
            // Ordinal equality; the first mismatch is enough, so an empty list returns false here
            // and is rejected by the Contains check instead.
            foreach (var token in tokens)
            {
                if (token != validToken)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Log the telemetry
        /// </summary>
        /// <param name="validToken">The valid token.</param>
        /// <param name="tokens">The tokens found in the body or headers.</param>
        /// <param name="request">The request context.</param>
        private void AddTelemetry(string validToken, List<string> tokens, RequestContext request)
        {
            // Reporting failures are logged and swallowed so they cannot replace the block
            // decision made by the caller.
            try
            {
                var details = new CsrfDetailsDTM
                {
                    TokenName = "telrario.protect.csrf.token.name",
                    ExpectedValue = validToken,
                    TokenPresented = tokens != null && tokens.Count > 0 ? tokens[0] : null,
                };
                var csrfBlocked = mode == ProtectionMode.BLOCKING || mode == ProtectionMode.BLOCK_AT_PERIMETER;
                var csrfSample = new ProtectRuleSampleDTM
                {
                    Details = new JRaw(JsonUtil.SerializeObject(details)),
                    Blocked = csrfBlocked,
                    Input = new UserInputDTM
                    {
                        Type = UserInputType.REQUEST,
                        Value = request.GetEncodedPostBody(dataMaskingManager),
                        DocumentType = UserInputDocumentType.NORMAL,
                        Time = DateTime.UtcNow,
                        ConfirmedAttack = true,
                    },
                };
                // The sample timestamp reuses the input time, so both fields carry the same
                // instant.
                csrfSample.Timestamp = new ProtectRuleSampleTimestamp(csrfSample.Input.Time);

                var attackResult = csrfBlocked ? RuleAttackResult.ATTACK_BLOCKED : RuleAttackResult.ATTACK_SUCCESSFUL;
                sampleRecorder.RecordSample(request, RuleId, csrfSample, attackResult, true);
            }
            catch (Exception e)
            {
                Logging.LogError($"Error reporting CSRF attack: {e}");
            }
        }
    }
}
