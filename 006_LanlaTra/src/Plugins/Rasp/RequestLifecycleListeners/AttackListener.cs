/*
 * Checks every RASP rule from the manager against each piece of user input a request carries: the
 * querystring, cookie names and values, headers, resolved parameters, multipart file names and
 * parsed body fields. OnRequestStart handles the inputs known at entry. OnParameterResolved,
 * OnFileUploadResolved and OnBodyInputReceived handle inputs that arrive later. Every scan goes
 * through Evaluate, which ignores short values, reuses results from the manager's analysis cache,
 * and throws AttackBlockedException when a matched rule is set to block at entry. Other matches
 * and watch-worthy results are saved in the manager's current context, which OnRequestEnd reads
 * per rule to report ineffective confirmed attacks before clearing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.CommonConfig;
using DalteNo.SensorsMessages;
using LanlaTra.Plugins.Rasp;
using LanlaTra.Plugins.Rasp.Rules;
using LanlaTra.Plugins.Rasp.Validators;
using LanlaTra.Sensors;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.Exclusions;
using LanlaTra.Sensors.Loggers.Protect;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;

namespace LanlaTra.Plugins.Rasp.RequestLifecycleListeners
{
  /// <summary>
  /// Scans inputs from requests for potential attacks
  /// </summary>
  public class AttackListener : IListenRequestLifecycle
  {
    // Header validators.  Should be in the same order as the tests in IsSafeHeaderValue()
    private HeaderValidator[] headerValidatorsArray;

    /// <summary>
    /// Evaluate compares against this length: "abc" (3 characters) is answered with Ignored without
    /// consulting any rule, while "abcd" is evaluated.
    /// </summary>
    private const int MinimumAttackLength = 4; // Minimum number of characters in an input string to be examined for attacks.
    /// <summary>
    /// Supplies the rule list, the analysis cache, the per-request context where matches are saved,
    /// the rule configurations and the sample recorder.
    /// </summary>
    private readonly IRaspManager _raspManager;
    /// <summary>
    /// Receives one log call per evaluated input, chosen by the evaluation outcome, plus the sample
    /// written when a block at entry is recorded.
    /// </summary>
    private readonly IProtectLogsManager _protectLogs;

    /// <summary>
    /// The validators are built once here and reused for every request; IsSafeHeaderValue indexes
    /// into the array, so it must exist before any header is scanned.
    /// </summary>
    public AttackListener(IRaspManager raspManager, IProtectLogsManager protectLogs)
    {
      _raspManager = raspManager;
      _protectLogs = protectLogs;
      BuildHeaderValidators();

    }

    /// <summary>
    /// Each array position is an index that IsSafeHeaderValue uses directly; for example,
    /// "content-length" reads index 3, which holds the ContentLengthValidator.
    /// </summary>
    private void BuildHeaderValidators()
    {
      /* IMPORTANT: Make sure this array is kept in sync with the switch statement in IsSafeHeaderValue() */
      headerValidatorsArray = new HeaderValidator[] {

        new AcceptLanguageValidator(), 	// 0
        new AcceptEncodingValidator(),	// 1
        new IfModifiedSinceValidator(),	// 2
        new ContentLengthValidator(),	// 3
        new OriginValidator(),	// 4
        new HostValidator(),	// 5
        new AcceptValidator(),	// 6
        new AuthorizationValidator(),	// 7
        new IfNoneMatchValidator(),	// 8
        new PragmaValidator(),	// 9
        new ConnectionValidator()	// 10

      };
    }

    /// <summary>
    /// Returns true when a header needs no rule scan. A fixed list of common values is accepted
    /// under any header name. Otherwise the lowercased name picks a validator, and names without a
    /// validator return false, so they go on to be scanned.
    /// </summary>
    private bool IsSafeHeaderValue(string name, string value)
    {
      // If there is no header value, there's no risk.
      if (value == null || value.Length == 0)
      {
        return true;
      }

      // Note: Match hashes should be computed at Compile Time!
      switch (value)
      {
        // Connection
        case "keep-alive":
        case "Keep-Alive":
        case "close":
        // X-Requested-With
        case "$Version=1":
        // Accept-Encoding
        case "gzip, deflate":
        case "gzip, deflate, sdch":
        case "gzip, deflate, br":
        case "gzip,deflate":
        // Accept
        case "text/xml":
        case "text/json":
        case "application/json":
        case "application/xml":
        case "application/x-www-form-urlencoded":
        case "*/*":
        // Cache-Control
        case "max-age=0":
        // Origin
        case "https":
        // Content-Length
        case "0":
        // Host
        case "443":
          // This match is case-sensitive and ignores the header name, so a value of "0" is skipped
          // for any header, while "Close" falls through to the name-based check.
          return true;
      }

      // Lowercasing makes the name match case-insensitive: "Accept-Language" and "ACCEPT-LANGUAGE"
      // both reach index 0. A null name would throw here.
      name = name.ToLowerInvariant();

      switch (name)
      {
        case "accept-language":
        case "content-language":
          return headerValidatorsArray[0].IsSafe(value);
        case "accept-encoding":
        case "content-encoding":
          return headerValidatorsArray[1].IsSafe(value);
        case "if-modified-since":
        case "if-unmodified-since":
          return headerValidatorsArray[2].IsSafe(value);
        case "content-length":
          return headerValidatorsArray[3].IsSafe(value);
        case "origin":
          return headerValidatorsArray[4].IsSafe(value);
        case "host":
          return headerValidatorsArray[5].IsSafe(value);
        case "accept":
          return headerValidatorsArray[6].IsSafe(value);
        case "authorization":
          return headerValidatorsArray[7].IsSafe(value);
        case "if-none-match":
          return headerValidatorsArray[8].IsSafe(value);
        case "pragma":
          return headerValidatorsArray[9].IsSafe(value);
        case "connection":
          return headerValidatorsArray[10].IsSafe(value);
      }
      // Any header without a dedicated validator counts as unsafe, so every rule that applies to
      // headers will inspect it.
      return false;
    }

    /// <summary>
    /// Parse the querystring and call all the RASP rules.
    /// IMPORTANT!  This method can block the request.
    /// </summary>
    /// <param name="request">Request that triggered the sensor</param>
    public void OnRequestStart(RequestContext request)
    {
      // The cookies, querystring and URI are read once and shared by every rule iteration below.
      var cookies = request.GetCookies();
      var queryString = request.QueryString;
      var uri = request.Uri;
      var exclusionManager = ExclusionManager.Instance;
      Logging.Log(LoggingLevel.Verbose, () => "AttackListener.OnRequestStart: Uri: " + uri + ", qs: " + queryString);

      // These flags are computed once per request. When exclusionManager is null they are false,
      // and the short-circuit "== false ||" tests below then never call into the manager.
      var anyQuerystringExclusions = exclusionManager?.HasQuerystringExclusions(ExclusionMode.Defend) == true;
      var anyCookieExclusions = exclusionManager?.HasCookieExclusions(ExclusionMode.Defend) == true;
      var anyHeaderExclusions = exclusionManager?.HasHeaderExclusions(ExclusionMode.Defend) == true;

      var rules = _raspManager.Rules;

      // Cache non-disabled rule IDs in this request to avoid looking them up more than once.
      var nonDisabledRules = new List<RaspRule>();

      // For each rule the order is fixed: URL exclusion, then querystring, cookie names, cookie
      // values, and finally the rule's own OnRequestStart. There is no catch here, so an
      // AttackBlockedException thrown by Evaluate leaves the method and skips all remaining scans.
      for (int ruleCtr = 0; ruleCtr < rules.Count; ruleCtr++)
      {
        var rule = rules[ruleCtr];
        var ruleId = rule.Id;
        // First check if the rule is excluded
        if (exclusionManager?.IsDisabledByUrl(ExclusionMode.Defend, ruleId, uri) == true)
        {
          Logging.Log(LoggingLevel.Verbose, () => "Not inspecting " + ruleId + " rule for " + uri + " due to URL exclusion");
          continue;
        }
        // Only rules that passed the URL check are kept, so the header loop can reuse them without
        // repeating the URL exclusion lookup for every header.
        nonDisabledRules.Add(rule);

        if (AllowedToScanQuerystring(rule, queryString))
        {
          // Querystring exclusions are looked up by rule and URI only; no input name is involved.
          if (anyQuerystringExclusions == false ||
              exclusionManager.IsQuerystringExclusion(ExclusionMode.Defend, ruleId, uri) == false)
          {
            ScanQueryString(rule, queryString);
          }
          else
          {
            Logging.Log(LoggingLevel.Verbose, () => "Ignoring querystring for " + ruleId + " on " + uri + " due to Input exclusion");
          }
        }

        // Scan names of all the cookies
        if (rule.AppliesToInputType(UserInputType.CookieName))
        {
          foreach (var cookie in cookies)
          {
            // Cookies with an empty name are not inspected for their name.
            if (string.IsNullOrEmpty(cookie.name))
            {
              continue;
            }
            // ReSharper disable once PossibleNullReferenceException - exclusionManager could be null, but AND prevents evaluation
            if (anyCookieExclusions == false || exclusionManager.IsInputExclusion(ExclusionMode.Defend, ruleId, uri, ExclusionInputType.Cookie, cookie.name) == false)
            {
              // The input exclusion is keyed by the cookie name.
              ScanCookieName(rule, cookie);
            }
            else
            {
              Logging.Log(LoggingLevel.Verbose, () => "Ignoring cookie names for " + ruleId + " on " + uri + " due to Input exclusion");
            }
          }
        }
        // Scan values of all the cookies
        if (rule.AppliesToInputType(UserInputType.CookieValue))
        {
          foreach (var cookie in cookies)
          {
            if (string.IsNullOrEmpty(cookie.value))
            {
              continue;
            }
            // ReSharper disable once PossibleNullReferenceException - exclusionManager could be null, but AND prevents evaluation
            if (anyCookieExclusions == false || exclusionManager.IsInputExclusion(ExclusionMode.Defend, ruleId, uri, ExclusionInputType.Cookie, cookie.name) == false)
            {
              // The value scan also uses the cookie name for its exclusion lookup, so excluding a
              // cookie excludes both its name and its value.
              ScanCookieValue(rule, cookie);
            }
            else
            {
              Logging.Log(LoggingLevel.Verbose, () => "Ignoring cookie values for " + ruleId + " on " + uri + " due to Input exclusion");
            }
          }
        }

        // handle any other investigations here, as a second foreach loop always has to run for rules
        // that should only detect on query string.
        rule.OnRequestStart(request);
      }

      // Headers are handled only after every rule has processed the querystring and cookies. Each
      // header is checked once for safety and then scanned by each rule that was not disabled by
      // URL.
      foreach (var entry in request.Headers)
      {
        var name = entry.Key; // name of the header

        // A header that appears on several lines is joined with commas: ["a","b"] becomes "a,b". A
        // single line is used as it is.
        var values = entry.Value; // possible multi-value header lines

        // If there were multiple lines of this header, flatten them back into a single
        // comma-separated header value.
        var value = (values.Count == 1) ? values[0] : string.Join(",", values.ToArray());

        // Skip the "Cookie" header, since we separately inspect the individual cookie values.  We don't want to double-report for
        // a cookie attack.
        if (string.Compare("Cookie", name, StringComparison.OrdinalIgnoreCase) == 0)
        {
          // The comparison ignores case, so "cookie" and "COOKIE" are skipped as well.
          continue;
        }

        // Filter for common, innocuous header values before doing anything else.
        if (IsSafeHeaderValue(name, value))
        {
          // Values accepted here never reach any rule, even rules that apply to headers.
          continue;
        }

        for (int ruleCtr = 0; ruleCtr < nonDisabledRules.Count; ruleCtr++)
        {
          var rule = nonDisabledRules[ruleCtr];
          var ruleId = rule.Id;

          if (rule.AppliesToInputType(UserInputType.Header)
              && string.IsNullOrEmpty(value) == false) // don't scan just whitespace
          {
            // Header exclusions are looked up by the header name exactly as the request supplied
            // it.
            if (anyHeaderExclusions == false || exclusionManager.IsInputExclusion(ExclusionMode.Defend, ruleId, uri, ExclusionInputType.RequestHeader, name) == false)
            {
              ScanHeader(rule, name, value);
            }
            else
            {
              Logging.Log(LoggingLevel.Verbose, () => "Ignoring header for " + ruleId + " on " + uri + " due to Input exclusion");
            }
          }
        }
      }
    }

    /// <summary>
    /// An empty or null querystring is never evaluated, whichever input types the rule covers.
    /// </summary>
    private bool AllowedToScanQuerystring(IInputAwareRaspRule rule, string qs)
    {
      return string.IsNullOrEmpty(qs) == false && rule.AppliesToInputType(UserInputType.Querystring);
    }

    /// <summary>
    /// Called once per parameter, with all of that parameter's values. A rule that covers parameter
    /// names or values is skipped for ASP.NET framework fields, for URL exclusions, and for
    /// excluded or unnamed parameters. A null values list throws inside the try; the outer catch
    /// logs it, so nothing is scanned and the caller sees no exception.
    /// </summary>
    public void OnParameterResolved(RequestContext request, string parameterName, IList<string> parameterValues)
    {
      try
      {
        if (parameterValues == null)
        {
          throw new ArgumentNullException(nameof(parameterValues));
        }
        // Here we call our rules with matching value against the parameter value.
        var exclusionManager = ExclusionManager.Instance;
        var rules = _raspManager.Rules;

        for (int ruleCtr = 0; ruleCtr < rules.Count; ruleCtr++)
        {
          var rule = rules[ruleCtr];

          var scanningParameterNames = rule.AppliesToInputType(UserInputType.ParameterName);
          var scanningParameterValues = rule.AppliesToInputType(UserInputType.ParameterValue);

          if (scanningParameterNames == false && scanningParameterValues == false)
          {
            continue;
          }

          // This check does not depend on the rule, so a framework field is skipped by every rule,
          // and one verbose line is logged per rule.
          if (IsAspNetFrameworkField(parameterName))
          {
            Logging.LogVerbose(() => rule.Id + " skip check of ASP.NET framework parameter value - " + parameterName);
            continue;
          }

          // This flag is recomputed for every rule, unlike in OnRequestStart, where it is computed
          // once per request.
          var anyParameterExclusions = exclusionManager?.HasParameterExclusions(ExclusionMode.Defend) == true;
          // Check for URL-based exclusions
          if (exclusionManager?.IsDisabledByUrl(ExclusionMode.Defend, rule.Id, request.Uri) == true)
          {
            Logging.LogDebug("Ignoring parameter input scanning for rule " + rule.Id
                             + " on " + request.Uri + " due to URL exclusion");
            continue;
          }

          var parameterExcluded
            = string.IsNullOrEmpty(parameterName) // "no name" is considered excluded, can't be let to slip
              || (anyParameterExclusions &&
                  exclusionManager.IsInputExclusion(ExclusionMode.Defend, rule.Id, request.Uri,
                    ExclusionInputType.Parameter, parameterName)); // ReSharper disable once PossibleNullReferenceException - anyParameterExclusions tells us not to call if it's null
          Logging.Log(LoggingLevel.Verbose,
            () => $"{rule.Id} - RaspRuleParameterListener.OnParameterResolved: Excluded: {parameterExcluded}, Uri: {request.Uri}, parameter: {parameterName}");

          if (parameterExcluded)
          {
            continue;
          }

          // The name is scanned once and paired with the first value, or with an empty string when
          // the list is empty; that value only goes into the logs and the saved input.
          if (scanningParameterNames)
          {
            // we should pass on an empty string at the least
            var parameterValue = parameterValues.Count > 0 ? parameterValues[0] : "";
            try
            {
              ScanParameterName(rule, parameterName, parameterValue);
            }
            catch (AttackBlockedException ex)
            {
              // The block is stored on the request's defend context before being rethrown, and the
              // outer catch rethrows it unchanged, so the caller still receives it.
              request.DefendContext.PendingBlockException = ex;
              throw;
            }
            catch (Exception ex)
            {
              // Any other failure is logged for this rule, and the loop moves on to the value scan
              // and the next rule.
              Logging.LogError($"Problem scanning parameter name {parameterName} for {rule.Id}.  Error: {ex}");
            }
          }
          if (scanningParameterValues)
          {
            for (int i = 0; i < parameterValues.Count; i++)
            {
              var parameterValue = parameterValues[i];
              try
              {
                // The MediaType document type and the null path are copied onto the saved input
                // only when the match is confirmed.
                ScanParameterValue(rule, parameterName, parameterValue, UserInputDocumentType.MediaType, null);
              }
              catch (AttackBlockedException ex)
              {
                request.DefendContext.PendingBlockException = ex;
                throw;
              }
              catch (Exception ex)
              {
                Logging.LogError("Problem scanning parameter value " + (parameterValue ?? "null") + " for " + parameterName
                  + " for " + rule.Id + ".  Error: " + ex.ToString());
              }
            }
          }
        }
      }
      catch (AttackBlockedException)
      {
        // Only AttackBlockedException escapes this method; every other exception ends up logged
        // here.
        throw;
      }
      catch (Exception ex)
      {
        Logging.LogError("Unexpected error scanning parameters", ex);
      }
    }

    /// <summary>
    /// Each rule that covers multipart names scans the uploaded file name. Only URL exclusions
    /// apply; there is no per-input exclusion check. A block is recorded on the defend context and
    /// rethrown, as for parameters.
    /// </summary>
    public void OnFileUploadResolved(RequestContext request, string fileName)
    {
      try
      {
        // Here we call our rules with matching value against the parameter value.
        var exclusionManager = ExclusionManager.Instance;
        var rules = _raspManager.Rules;

        for (int ruleCtr = 0; ruleCtr < rules.Count; ruleCtr++)
        {
          var rule = rules[ruleCtr];

          if (rule.AppliesToInputType(UserInputType.MultipartName))
          {
            // Check for URL-based exclusions
            if (exclusionManager?.IsDisabledByUrl(ExclusionMode.Defend, rule.Id, request.Uri) == true)
            {
              Logging.LogDebug("Ignoring file upload name scanning for rule " + rule.Id + " on " + request.Uri
                + " due to URL exclusion");
              continue;
            }

            try
            {
              ScanMultipartName(rule, fileName);
            }
            catch (AttackBlockedException ex)
            {
              request.DefendContext.PendingBlockException = ex;
              throw;
            }
            catch (Exception ex)
            {
              Logging.LogError($"Problem scanning multipart name {fileName} for {rule.Id}.  Error: {ex}");
            }
          }
        }
      }
      catch (AttackBlockedException)
      {
        throw;
      }
      catch (Exception ex)
      {
        Logging.LogError(() => $"Unexpected error scanning multipart filenames: {ex}");
      }
    }

    /// <summary>
    /// Shared pattern for all Scan methods: Evaluate may throw to block. Otherwise DONT_CARE is
    /// only logged, MATCHED_ATTACK_SIGNATURE is saved with ConfirmedAttack set, and WORTH_WATCHING
    /// is saved unconfirmed.
    /// </summary>
    private void ScanQueryString(IInputAwareRaspRule rule, string qs)
    {
      InputEvaluation eval = Evaluate(UserInputType.Querystring, null, qs, rule);
      if (eval == null)
      {
        return;
      }
      switch (eval.Result)
      {
        case EvaluationResult.DONT_CARE:
          // The querystring fills the name slot of the log call, so the value slot gets an empty
          // string.
          _protectLogs.LogNoAttackSignatureMatch(rule.Id, "Querystring", qs, string.Empty);
          break;
        case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
          _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, "Querystring", qs, string.Empty);
          var userInput = BuildQueryString(qs);
          userInput.ConfirmedAttack = true;
          // Inputs saved into the current context are read back per rule by OnRequestEnd through
          // GetInputs.
          _raspManager.CurrentContext.SaveInput(rule, userInput, eval.Filters);
          break;
        case EvaluationResult.WORTH_WATCHING:
          _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, "Querystring", qs, string.Empty);
          userInput = BuildQueryString(qs);
          _raspManager.CurrentContext.SaveInput(rule, userInput, eval.Filters);
          break;
      }
    }

    /// <summary>
    /// The header name and value go into both the log and the saved input, and the value is trimmed
    /// only in the saved input.
    /// </summary>
    private void ScanHeader(IInputAwareRaspRule rule, string headerName, string headerValue)
    {
      InputEvaluation eval = Evaluate(UserInputType.Header, headerName, headerValue, rule);
      if (eval == null)
      {
        return;
      }
      switch (eval.Result)
      {
        case EvaluationResult.DONT_CARE:
          _protectLogs.LogNoAttackSignatureMatch(rule.Id, "Header", headerName, headerValue);
          break;
        case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
          _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, "Header", headerName, headerValue);
          var userInput = BuildHeader(headerName, headerValue);
          userInput.ConfirmedAttack = true;
          _raspManager.CurrentContext.SaveInput(rule, userInput, eval.Filters);
          break;
        case EvaluationResult.WORTH_WATCHING:
          _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, "Header", headerName, headerValue);
          userInput = BuildHeader(headerName, headerValue);
          _raspManager.CurrentContext.SaveInput(rule, userInput, eval.Filters);
          break;
      }
    }

    /// <summary>
    /// Only the name is evaluated. The paired value is used for logging and is stored on the saved
    /// input.
    /// </summary>
    private void ScanParameterName(RaspRule rule, string parameterName, string parameterValue)
    {
      // ParameterName should always be paired with a ParameterValue, hence the same value returned
      InputEvaluation eval = Evaluate(UserInputType.ParameterName, parameterName, parameterName, rule);
      if (eval == null)
      {
        return;
      }
      switch (eval.Result)
      {
        case EvaluationResult.DONT_CARE:
          _protectLogs.LogNoAttackSignatureMatch(rule.Id, "Parameter", parameterName, parameterValue);
          break;
        case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
          _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, "Parameter", parameterName, parameterValue);
          var userInput = BuildParameterName(parameterName, parameterValue);
          userInput.ConfirmedAttack = true;
          _raspManager.CurrentContext.SaveInput(rule, userInput, eval.Filters);
          break;
        case EvaluationResult.WORTH_WATCHING:
          _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, "Parameter", parameterName, parameterValue);
          userInput = BuildParameterName(parameterName, parameterValue);
          _raspManager.CurrentContext.SaveInput(rule, userInput, eval.Filters);
          break;
      }
    }

    /// <summary>
    /// The file name serves as both name and value in the logs and in the saved input.
    /// </summary>
    private void ScanMultipartName(RaspRule rule, string multipartName)
    {
      // Multipart should always be paired with a filename as the value, hence the same value returned
      InputEvaluation eval = Evaluate(UserInputType.MultipartName, multipartName, multipartName, rule);
      if (eval == null)
      {
        return;
      }
      switch (eval.Result)
      {
        case EvaluationResult.DONT_CARE:
          _protectLogs.LogNoAttackSignatureMatch(rule.Id, "Multipart", multipartName, multipartName);
          break;
        case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
          _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, "Multipart", multipartName, multipartName);
          var userInput = BuildMultipartName(multipartName);
          userInput.ConfirmedAttack = true;
          _raspManager.CurrentContext.SaveInput(rule, userInput, eval.Filters);
          break;
        case EvaluationResult.WORTH_WATCHING:
          _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, "Multipart", multipartName, multipartName);
          userInput = BuildMultipartName(multipartName);
          _raspManager.CurrentContext.SaveInput(rule, userInput, eval.Filters);
          break;
      }
    }

    /// <summary>
    /// The document type and path are attached only to confirmed matches; watch-worthy inputs are
    /// saved without them.
    /// </summary>
    private void ScanParameterValue(
      RaspRule rule, string parameterName,
      string parameterValue, UserInputDocumentType documentType, string documentPath)
    {
      InputEvaluation eval = Evaluate(UserInputType.ParameterValue, parameterName, parameterValue, rule);
      if (eval == null)
      {
        return;
      }
      switch (eval.Result)
      {
        case EvaluationResult.DONT_CARE:
          _protectLogs.LogNoAttackSignatureMatch(rule.Id, "Parameter", parameterName, parameterValue);
          break;
        case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
          _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, "Parameter", parameterName, parameterValue);
          var userInput = BuildParameterValue(parameterName, parameterValue);
          userInput.DocumentType = documentType;
          userInput.DocumentPath = documentPath;
          userInput.ConfirmedAttack = true;
          _raspManager.CurrentContext.SaveInput(rule, userInput, eval.Filters);
          break;
        case EvaluationResult.WORTH_WATCHING:
          _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, "Parameter", parameterName, parameterValue);
          userInput = BuildParameterValue(parameterName, parameterValue);
          _raspManager.CurrentContext.SaveInput(rule, userInput, eval.Filters);
          break;
      }
    }

    /// <summary>
    /// Neither the name nor the value is trimmed here, unlike in BuildParameterValue.
    /// </summary>
    private static UserInputDTM BuildParameterName(string parameterName, string parameterValue)
    {
      return new UserInputDTM
      {
        Name = parameterName,
        Value = parameterValue,
        Type = UserInputType.ParameterName,
      };
    }

    /// <summary>
    /// This is reached only after Evaluate reported a match, which needs at least four characters,
    /// so the value is non-null when it is trimmed.
    /// </summary>
    private static UserInputDTM BuildParameterValue(string parameterName, string parameterValue)
    {
      return new UserInputDTM
      {
        Name = parameterName,
        Value = parameterValue.Trim(),
        Type = UserInputType.ParameterValue,
      };
    }

    private static UserInputDTM BuildMultipartName(string multipartName)
    {
      return new UserInputDTM
      {
        Name = multipartName,
        Value = multipartName,
        Type = UserInputType.MultipartName,
      };
    }

    /// <summary>
    /// A single DONT_CARE instance is shared by all requests. It is returned for short or null
    /// values and when a rule yields null, and it may be saved into the analysis cache.
    /// </summary>
    private static readonly InputEvaluation Ignored = new InputEvaluation(EvaluationResult.DONT_CARE);

    /// <summary>
    /// The cache is keyed by value and rule id, not by input type or name, so a value already
    /// judged for one input type is reused for another. A match blocks, for cached and fresh
    /// results alike, when the rule's mode is BLOCK or BLOCKING_AND_MONITORING and either
    /// BlockAtEntry is set or the rule id is "unsafe-file-upload".
    /// </summary>
    public InputEvaluation Evaluate(UserInputType type, string name, string value, IInputAwareRaspRule rule)
    {
      InputEvaluation eval;

      if (value == null || value.Length < MinimumAttackLength)
      {
        eval = Ignored;
      }
      else
      {
        var ruleId = rule.Id;
        eval = _raspManager.AnalysisCache.GetCachedResultFor(value, ruleId);
        if (eval == null)
        {
          // Traits are computed only on a cache miss, just before the rule evaluates the input.
          InputTraits traits = RaspRule.GetCommonTraits(value);
          eval = rule.EvaluateInput(type, name, value, traits) ?? Ignored;
          Logging.LogVerbose(() => $"{ruleId} - evaluated {type} name: {name}, value: {value}.  Result: {eval?.Result.ToString() ?? "null"}");
          // Values of ASP.NET framework parameters are evaluated but never cached; every other
          // result is saved.
          if (ShouldCacheEvaluationResult(type, name))
          {
            _raspManager.AnalysisCache.SaveResult(value, ruleId, eval);
          }
        }
        else
        {
          Logging.LogVerbose(() => $"{ruleId} - cached result for {type} name: {name}, value: {value}.  Result: {eval?.Result.ToString() ?? "null"}");
        }
      }

      if (eval.Result == EvaluationResult.MATCHED_ATTACK_SIGNATURE)
      {
        // we want to throw out of here only when they are blocking the input
        // (i.e. on request-entry, body and file uploads)
        var raspRule = (RaspRule) rule;
        var ruleConfiguration = _raspManager.GetAppRuleConfiguration(raspRule);
        // With no configuration for the rule, the match is simply returned and the caller saves it
        // as a confirmed attack.
        if (ruleConfiguration != null
            && (ruleConfiguration.Mode == ProtectionMode.BLOCK || ruleConfiguration.Mode == ProtectionMode.BLOCKING_AND_MONITORING)
            && (ruleConfiguration.BlockAtEntry || rule.Id == "unsafe-file-upload")
        )
        {
          var ctx = _raspManager.CurrentContext;
          // Only the first block in a request context writes a sample; any later block in the same
          // request just throws.
          if (!ctx.BlockAtEntryAlreadyRecorded)
          {
            RecordPerimeterBlockSample(raspRule, type, name, value, eval);
            ctx.BlockAtEntryAlreadyRecorded = true;
          }

          Logging.LogDebug(
            $"Attack detected. BlockAtEntry was true - throwing exception. Rule: {rule.Id} type: {type} name: {name} value: {value}.");
          throw new AttackBlockedException("Attack detected and blocked by " + rule.Id, true);
        }
      }

      return eval;
    }

    /// <summary>
    /// Example: a ParameterValue named "__VIEWSTATE" is not cached, but a Header or Body input with
    /// that name is.
    /// </summary>
    private static bool ShouldCacheEvaluationResult(UserInputType type, string name)
    {
      return type != UserInputType.ParameterValue || !IsAspNetFrameworkField(name);
    }

    /// <summary>
    /// Builds a sample whose input is marked confirmed but not effective. The sample timestamp
    /// reuses the input's UTC time, so both carry the same instant. The sample is logged and
    /// recorded as PROTECT_BLOCK.
    /// </summary>
    private void RecordPerimeterBlockSample(RaspRule rule, UserInputType type, string name, string value,
      InputEvaluation eval)
    {
      var input = new UserInputDTM
      {
        Type = type,
        Name = name,
        Value = value,
        Filters = eval.Filters.ToList(),
        ConfirmedAttack = true,
        Effective = false,
        Time = DateTime.UtcNow
      };

      var sample = new RaspRuleSampleDTM
      {
        Input = input,
        Blocked = true,
        Stack = StackTraceHelper.GenerateRaspStackTrace(),
        Timestamp = new RaspRuleSampleTimestamp(input.Time)
      };

      _protectLogs.LogSuccessfulAttack(rule.Id, sample);
      _raspManager.SampleRecorder.RecordSample(rule.Id, sample, RuleAttackResult.PROTECT_BLOCK, true);
    }

    /// <summary>
    /// Only the cookie name is evaluated; the cookie value goes into the logs and the saved input.
    /// </summary>
    private void ScanCookieName(IInputAwareRaspRule rule, NameValuePair cookie)
    {
      string cookieName = cookie.name;
      string cookieValue = cookie.value;
      InputEvaluation eval = Evaluate(UserInputType.CookieName, cookieName, cookieName, rule);
      if (eval == null)
      {
        return;
      }
      switch (eval.Result)
      {
        case EvaluationResult.DONT_CARE:
          _protectLogs.LogNoAttackSignatureMatch(rule.Id, "Cookie", cookieName, cookieValue);
          break;
        case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
          _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, "Cookie", cookieName, cookieValue);
          var userInput = BuildCookie(cookieName, cookieValue);
          userInput.ConfirmedAttack = true;
          _raspManager.CurrentContext.SaveInput(rule, userInput, eval.Filters);
          break;
        case EvaluationResult.WORTH_WATCHING:
          _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, "Cookie", cookieName, cookieValue);
          userInput = BuildCookie(cookieName, cookieValue);
          _raspManager.CurrentContext.SaveInput(rule, userInput, eval.Filters);
          break;
      }
    }

    /// <summary>
    /// The cookie value is evaluated, and the cookie name serves as the input name for logging and
    /// for the saved input.
    /// </summary>
    private void ScanCookieValue(IInputAwareRaspRule rule, NameValuePair cookie)
    {
      string cookieName = cookie.name;
      string cookieValue = cookie.value;
      InputEvaluation eval = Evaluate(UserInputType.CookieValue, cookieName, cookieValue, rule);
      if (eval == null)
      {
        return;
      }
      switch (eval.Result)
      {
        case EvaluationResult.DONT_CARE:
          _protectLogs.LogNoAttackSignatureMatch(rule.Id, "Cookie", cookieName, cookieValue);
          break;
        case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
          _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, "Cookie", cookieName, cookieValue);
          var userInput = BuildCookie(cookieName, cookieValue);
          userInput.ConfirmedAttack = true;
          _raspManager.CurrentContext.SaveInput(rule, userInput, eval.Filters);
          break;
        case EvaluationResult.WORTH_WATCHING:
          _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, "Cookie", cookieName, cookieValue);
          userInput = BuildCookie(cookieName, cookieValue);
          _raspManager.CurrentContext.SaveInput(rule, userInput, eval.Filters);
          break;
      }
    }

    /// <summary>
    /// Only the value is trimmed; the header name is kept as received.
    /// </summary>
    private static UserInputDTM BuildHeader(string headerName, string headerValue)
    {
      return new UserInputDTM
      {
        Name = headerName,
        Value = headerValue.Trim(),
        Type = UserInputType.Header,
      };
    }

    private static UserInputDTM BuildCookie(string cookieName, string cookieValue)
    {
      return new UserInputDTM
      {
        Name = cookieName,
        Value = cookieValue.Trim(),
        Type = UserInputType.CookieValue,
      };
    }

    /// <summary>
    /// A querystring input carries no name, only the trimmed querystring.
    /// </summary>
    private static UserInputDTM BuildQueryString(string qs)
    {
      return new UserInputDTM
      {
        Value = qs.Trim(),
        Type = UserInputType.Querystring,
      };
    }

    /// <summary>
    /// Returns at once when "protect.enable" is false, leaving the context untouched. Otherwise
    /// each rule runs its own end hook and then reports its saved inputs. The context is cleared
    /// only after every rule has been visited.
    /// </summary>
    public void OnRequestEnd(RequestContext request, ResponseDefinition response)
    {
      if (Config.Instance.GetBoolValue("protect.enable") == false)
      {
        return;
      }

      try
      {
        var raspManager = _raspManager;
        var raspContext = raspManager.CurrentContext;
        var rules = raspManager.Rules;
        for (int ruleCtr = 0; ruleCtr < rules.Count; ruleCtr++)
        {
          var rule = rules[ruleCtr];
          rule.OnRequestEnd(request, response);

          // Existence of a RuleId key indicates the rule encountered at least one attempt at exploitation.
          // Note that a single malicious input can match multiple different rules and therefore the
          // same malicious UserInputDTM values may be present in multiple different rule buckets - for example:
          // the rxxs pattern in a malicious xml body etc.
          var inputs = raspContext.GetInputs(rule.Id);
          if (inputs != null)
          {
            SendIneffectiveConfirmedAttacks(rule, inputs);
          }
        }
        // we've examined all the rules.  Don't let any stale information
        // possibly leak to other threads.
        raspContext.Clear();
      }
      catch (AttackBlockedException)
      {
        throw;
      }
      catch (Exception ex)
      {
        Logging.LogError($"Unexpected error on request end: {ex}");
      }
    }

    /// <summary>
    /// Records an observed attempt for each confirmed, non-effective input that is not a
    /// querystring. The last querystring input seen is recorded only when no parameter input was
    /// both confirmed and effective. Example: [Querystring, confirmed effective ParameterValue]
    /// records nothing; [Querystring, confirmed non-effective Header] records both.
    /// </summary>
    private void SendIneffectiveConfirmedAttacks(RaspRule rule, List<UserInputDTM> inputs)
    {
      UserInputDTM qsInput = null;
      var effectiveParameterInputFound = false;
      // Report confirmed attacks as possible false positives
      for (int ctr = 0; ctr < inputs.Count; ctr++)
      {
        var input = inputs[ctr];
        if (input.Type == UserInputType.Querystring)
        {
          qsInput = input;
        }
        bool reportConfirmedAttack = input.ConfirmedAttack && !input.Effective && input.Type != UserInputType.Querystring;
        effectiveParameterInputFound |= IsParameterInput(input) && input.ConfirmedAttack && input.Effective;
        if (reportConfirmedAttack)
        {
          _raspManager.SampleRecorder.RecordObservedAttempt(rule, input);
        }
      }
      // Only one of the scanners scans the QS - if the QS by itself generates a BLOCK_AT_ENTRY event
      // then report it, otherwise only report an effective event from the query parameter scan
      if (qsInput != null && !effectiveParameterInputFound)
      {
        _raspManager.SampleRecorder.RecordObservedAttempt(rule, qsInput);
      }
    }

    private static bool IsParameterInput(UserInputDTM input)
    {
      return input.Type == UserInputType.ParameterName || input.Type == UserInputType.ParameterValue;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "__viewstate" is not treated as a framework field.
    /// </summary>
    public static bool IsAspNetFrameworkField(string fieldName)
    {
      switch (fieldName)
      {
        // Skip all ASP.NET framework VIEWSTATE stuff
        case "__VIEWSTATE":
        case "__VIEWSTATEGENERATOR":
        case "__EVENTVALIDATION":
        case "__RequestVerificationToken":
          return true;
      }
      return false;
    }

    /// <summary>
    /// There is no try/catch here, so any exception from Evaluate, including
    /// AttackBlockedException, goes straight to the caller, and no pending block is stored on the
    /// defend context.
    /// </summary>
    public void OnBodyInputReceived(
      RequestContext request, BodyParsingInput input)
    {
      var rules = _raspManager.Rules;
      for (int ctr = 0; ctr < rules.Count; ctr++)
      {
        var rule = rules[ctr];

        if (rule.AppliesToInputType(UserInputType.Body) == false)
        {
          continue;
        }

        if (IsBodyExclusion(rule.Id, request))
        {
          Logging.Log(LoggingLevel.Verbose, () => "AttackListener.OnBodyInputReceived: Excluded: " + input.Value + ", Uri: " + request.Uri + ", field: " + input.Name);
          continue;
        }

        ScanBodyInput(rule, input, request);
      }
    }

    /// <summary>
    /// A body input is excluded when the rule is disabled for the URL or has a body exclusion
    /// there. With no exclusion manager, nothing is excluded.
    /// </summary>
    private static bool IsBodyExclusion(string ruleId, RequestContext request)
    {
      var exclusionManager = ExclusionManager.Instance;
      if (exclusionManager != null)
      {
        if (exclusionManager.IsDisabledByUrl(ExclusionMode.Defend, ruleId, request.Uri) ||
            exclusionManager.IsBodyExclusion(ExclusionMode.Defend, ruleId, request.Uri))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// The body field's name and value are evaluated, logged and saved the same way as the other
    /// input kinds.
    /// </summary>
    private void ScanBodyInput(RaspRule rule, BodyParsingInput bodyInput, RequestContext request)
    {
      InputEvaluation eval = Evaluate(UserInputType.Body, bodyInput.Name, bodyInput.Value, rule);
      if (eval == null)
      {
        return;
      }
      switch (eval.Result)
      {
        case EvaluationResult.DONT_CARE:
          _protectLogs.LogNoAttackSignatureMatch(rule.Id, "Body", bodyInput.Name, bodyInput.Value);
          break;
        case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
          _protectLogs.LogConfirmedAttackSignatureMatch(rule.Id, "Body", bodyInput.Name, bodyInput.Value);
          var userInput = BuildBodyInput(bodyInput, request);
          userInput.ConfirmedAttack = true;
          _raspManager.CurrentContext.SaveInput(rule, userInput, eval.Filters);
          break;
        case EvaluationResult.WORTH_WATCHING:
          _protectLogs.LogPotentialAttackSignatureMatch(rule.Id, "Body", bodyInput.Name, bodyInput.Value);
          userInput = BuildBodyInput(bodyInput, request);
          _raspManager.CurrentContext.SaveInput(rule, userInput, eval.Filters);
          break;
      }
    }

    /// <summary>
    /// The content type is matched by case-sensitive substring, with "xml" tested first:
    /// "application/xml" gives Xml, "application/vnd.api+json" gives Json, and "text/plain" stays
    /// Body.
    /// </summary>
    private static UserInputDTM BuildBodyInput(BodyParsingInput bodyInput, RequestContext request)
    {
      var result = new UserInputDTM
      {
        Name = bodyInput.Name,
        Value = bodyInput.Value.Trim(),
        Type = UserInputType.Body,
      };
      var contentType = request.ContentType;
      if (!String.IsNullOrEmpty(contentType))
      {
        if (contentType.Contains("xml"))
        {
          result.Type = UserInputType.Xml;
        }
        else if (contentType.Contains("json"))
        {
          result.Type = UserInputType.Json;
        }
      }
      return result;
    }
  }
}
