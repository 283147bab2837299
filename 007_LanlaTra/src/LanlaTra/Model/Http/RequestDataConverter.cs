/*
 * Builds an HttpRequestDTM from a RequestData, passing the query string, parameters, headers and
 * body through IDataMaskingManager for the given user input. Each masking helper calls a Try
 * method and falls back to the unmasked value when it returns false. The body is the Body string
 * when that is non-empty. Otherwise it is BodyBytes decoded with the content type's charset and
 * cut to 4096 characters. ApplyMasking runs the same masking over an HttpRequestDTM that has
 * already been built, changing it in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Shared.DataMasking;
using LanlaTra.Sensors.Model;
using LanlaTra.Startup.Platform;
using LanlaTra.Utilities;
using NLog;

namespace LanlaTra.Model.Http
{
    public class RequestDataConverter : IRequestDataConverter
    {
        /// <summary>
        /// Limit in characters, not bytes, and it applies only to bodies decoded from BodyBytes. A
        /// body already supplied as a string is not shortened here.
        /// </summary>
        private const int MaxBodyCharacters = 4096;
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(RequestDataConverter));
        private readonly IDataMaskingManager _dataMaskingManager;
        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly IConvertBytesToString _convertBytesToString;

        public RequestDataConverter(IDataMaskingManager dataMaskingManager, ISensorsEnvironment sensorsEnvironment,
            IConvertBytesToString convertBytesToString)
        {
            _dataMaskingManager = dataMaskingManager;
            _sensorsEnvironment = sensorsEnvironment;
            _convertBytesToString = convertBytesToString;
        }

        public HttpRequestDTM ConvertToHttpRequestDTM(RequestData request, RequestActivity requestActivity,
            UserInputDTM userInput = null)
        {
            var queryStringMasked = GetQueryStringWithMaskingApplied(request.QueryString, userInput);
            var parametersMasked = GetValuesWithMaskingApplied(request.Parameters, userInput, UserInputType.PARAMETER_VALUE);
            var headersMasked = GetValuesWithMaskingApplied(request.Headers, userInput, UserInputType.HEADER);
            // Starts empty so that an exception while reading or masking the body leaves Body as
            // an empty string. If there are no body bytes, GetBodyAsString returns null without
            // throwing, and that null is what gets masked.
            var body = string.Empty;

            // Body errors are logged at debug level and swallowed, so a bad body never stops the
            // DTO from being built.
            try
            {
                var rawBody = GetBodyAsString(request);
                body = GetBodyWithMaskingApplied(rawBody, request.ContentType, userInput);
            }
            catch (Exception e)
            {
                Logger.Debug(e, "Error getting body as a string from request.");
            }

            // A missing port becomes 0. ContextPath comes from the application's virtual path
            // rather than the request. ServerVersionInfo is always empty.
            var dto = new HttpRequestDTM
            {
                Body = body,
                ContextPath = _sensorsEnvironment.AppInfo.VirtualPath,
                Headers = headersMasked,
                Method = request.Method,
                StandardNormalizedUri = request.StandardNormalizedUri,
                Parameters = parametersMasked,
                Port = request.Port ?? 0,
                Protocol = request.Protocol,
                Querystring = queryStringMasked,
                ServerVersionInfo = string.Empty,
                Uri = request.Uri,
                Version = request.Version,
            };

            // The route signature is set only when an activity is given and it holds that
            // supplemental entry; otherwise the property keeps its default.
            if (requestActivity != null &&
                requestActivity.TryGetSupplementalData(FindingProperties.ObservedRouteSignature,
                    out string observedRouteSignature))
            {
                dto.ObservedRouteSignature = observedRouteSignature;
            }

            return dto;
        }

        /// <summary>
        /// Changes and returns the same instance. The content type is passed separately because
        /// body masking needs it.
        /// </summary>
        public HttpRequestDTM ApplyMasking(HttpRequestDTM request, UserInputDTM userInput, string contentType)
        {
            request.Querystring = GetQueryStringWithMaskingApplied(request.Querystring, userInput);
            request.Parameters = GetValuesWithMaskingApplied(request.Parameters, userInput, UserInputType.PARAMETER_VALUE);
            request.Body = GetBodyWithMaskingApplied(request.Body, contentType, userInput);
            request.Headers = GetValuesWithMaskingApplied(request.Headers, userInput, UserInputType.HEADER);
            return request;
        }

        private string GetQueryStringWithMaskingApplied(string queryString, UserInputDTM userInput)
        {
            return _dataMaskingManager.TryGetMaskedQueryString(queryString, userInput, out var maskedValue) ? maskedValue : queryString;
        }

        /// <summary>
        /// Entries whose value list is null or empty are dropped from the result. Cookie headers,
        /// matched case-insensitively, are masked one value at a time through cookie masking. All
        /// other entries are masked by key. When a key is masked, every value becomes the same
        /// masked string and the count is kept, so ["a","b"] becomes [m, m]. Unmasked lists are
        /// stored by reference. A repeated key overwrites the earlier one, and because the
        /// dictionary has no comparer, keys are case-sensitive.
        /// </summary>
        private Dictionary<string, List<string>> GetValuesWithMaskingApplied(IEnumerable<KeyValuePair<string, List<string>>> source,
            UserInputDTM userInput, UserInputType valueType)
        {
            var dict = new Dictionary<string, List<string>>();
            foreach (var pair in source)
            {
                var values = pair.Value;
                if (values == null || values.Count == 0)
                {
                    continue;
                }

                var key = pair.Key;

                if (valueType == UserInputType.HEADER && string.Equals("Cookie", key, StringComparison.OrdinalIgnoreCase))
                {
                    dict[key] = values.Select(x => GetCookieHeaderWithMaskingApplied(x, userInput)).ToList();
                    continue;
                }

                if (!_dataMaskingManager.TryGetMaskedValue(key, userInput, valueType, out string maskedValue))
                {
                    dict[key] = values;
                }
                else
                {
                    dict[key] = values.Select(_ => maskedValue).ToList();
                }
            }

            return dict;
        }

        private string GetCookieHeaderWithMaskingApplied(string originalValue, UserInputDTM userInput)
        {
            return _dataMaskingManager.TryGetMaskedCookieHeader(originalValue, userInput, out string maskedValue) ? maskedValue : originalValue;
        }

        private string GetBodyWithMaskingApplied(string body, string contentType, UserInputDTM userInput)
        {
            return _dataMaskingManager.TryGetMaskedRequestBody(body, contentType, userInput, out string maskedValue) ? maskedValue : body;
        }

        /// <summary>
        /// A non-empty Body string takes priority. Returns null when there are no bytes. A decoding
        /// failure is logged as an error and returns an empty string, so the caller's catch is not
        /// reached for that case.
        /// </summary>
        private string GetBodyAsString(RequestData request)
        {
            if (!string.IsNullOrEmpty(request.Body))
            {
                return request.Body;
            }

            if (request.BodyBytes == null || request.BodyBytes.Length == 0)
            {
                return null;
            }

            var encoding = RequestDataExtensions.GetEncodingFromContentType(request.ContentType);
            try
            {
                return _convertBytesToString.Truncate(request.BodyBytes, encoding, MaxBodyCharacters);
            }
            catch (Exception e)
            {
                Logger.Error(e,
                    $"Failed to convert request body bytes to a string - number of body bytes: {request.BodyBytes.Length}; " +
                    $"maximum body size in characters: {MaxBodyCharacters}; " + 
                    $"encoding: {encoding.EncodingName}");
                return string.Empty;
            }
        }
    }
}
