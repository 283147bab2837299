/*
 * Collects a few EC2 instance metadata values into one JSON object string. GetMetadataJson creates
 * one HTTP client and first tries to get an IMDSv2 session token by sending a PUT to each base
 * address in turn. It then passes that token, or null, to the metadata step, which tries each base
 * address and returns the first one that yields a result. The shared rate limiter is awaited
 * before every HTTP request and once more between the two phases. Only HttpRequestException is
 * caught, and it moves on to the next base address; other exceptions, including cancellation,
 * reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using LanlaTra.Observability.CloudMetadata;
using LanlaTra.Utilities;
using Newtonsoft.Json.Linq;
using NLog;

namespace LanlaTra.Product.Observability.CloudMetadata
{
    public class AwsMetadataRetriever : ICloudMetadataRetriever
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("AzureMetadataRetriever");
        // https://docs.aws.amazon.com/AWSEC2/latest/UserGuide/ec2-instance-identity-documents.html
        private static readonly IReadOnlyList<Uri> BaseUris = new List<Uri>()
        {
            new Uri("http://169.254.169.254"),
            new Uri("http://[fd00:ec2::254]"),
        };
        // https://docs.aws.amazon.com/AWSEC2/latest/UserGuide/ec2-instance-metadata.html
        private static readonly IReadOnlyCollection<string> MetadataKeysToRetrieve = new List<string>()
        {
            "ami-id",
            "hostname",
            "instance-id",
            "reservation-id"
        };

        /// <summary>
        /// Creates the client that both phases share.
        /// </summary>
        private readonly INoProxyHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Awaited before each outgoing request so that calls to the metadata endpoints are spaced
        /// out.
        /// </summary>
        private readonly IAwsRequestRateLimiter _requestRateLimiter;

        public AwsMetadataRetriever(INoProxyHttpClientFactory httpClientFactory,
                                    IAwsRequestRateLimiter requestRateLimiter)
        {
            _httpClientFactory = httpClientFactory;
            _requestRateLimiter = requestRateLimiter;
        }

        public async Task<string> GetMetadataJson(CancellationToken cancellationToken)
        {
            Logger.Info("Gathering AWS metadata.");
            // The client is disposed only after both the token phase and the metadata phase have
            // finished with it.
            using(var httpClient = _httpClientFactory.CreateHttpClient())
            {
                // A null token is not an error: the metadata requests are then sent without the
                // token header.
                string token = await GetIMDSv2Token(httpClient, cancellationToken);
                // If the first base gives a token and the first base also serves all four keys,
                // this call makes six pauses in total: one for the token, this one, and one per
                // key.
                await _requestRateLimiter.PauseForRateLimiting(cancellationToken);
                return await GetMetadata(httpClient, token, cancellationToken);
            }
        }

        private async Task<string> GetIMDSv2Token(IHttpClientWrap httpClient,
                                                  CancellationToken cancellationToken)
        {
            // Bases are tried in list order, and the first non-empty token wins.
            foreach(var baseUri in BaseUris)
            {
                // The relative path resolves against the base root, giving
                // "<base>/latest/api/token".
                var tokenUri = new Uri(baseUri, "latest/api/token");
                Logger.Trace(() => $"Attempting to obtain an IMDSv2 token from '{tokenUri}'");

                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Put, tokenUri))
                    {
                        // Reference: https://docs.aws.amazon.com/AWSEC2/latest/UserGuide/configuring-instance-metadata-service.html#instance-metadata-ex-3
                        request.Headers.TryAddWithoutValidation("X-aws-ec2-metadata-token-ttl-seconds", "300");
                        // The pause comes before each attempt, so two failing bases cost two
                        // pauses before this method returns.
                        await _requestRateLimiter.PauseForRateLimiting(cancellationToken);

                        using (var response = await httpClient.SendAsync(request, cancellationToken))
                        {
                            // A non-success status or an empty body is only logged at Trace, and
                            // the loop moves on to the next base.
                            if (response.IsSuccessStatusCode && response.Content != null)
                            {
                                string token = await response.Content.ReadAsStringAsync();
                                if (!string.IsNullOrEmpty(token))
                                {
                                    Logger.Debug(() => $"Obtained an IMDSv2 token from '{tokenUri}'.");
                                    return token;
                                }
                            }

                            Logger.Trace(() => $"Could not obtain an IMDSv2 token from '{tokenUri}' (StatusCode: {response.StatusCode}, Reason: '{response.ReasonPhrase}')");
                        }
                    }
                }
                catch(HttpRequestException ex)
                {
                    // A transport failure on one base is logged and the next base is tried.
                    Logger.Debug(() => $"Could not obtain an IMDSv2 token from {tokenUri}: {ex}");
                }
            }

            // Returns null rather than throwing, so the caller still goes on to request metadata
            // without a token.
            Logger.Debug("Could not obtain an IMDSv2 token. Metadata will be requested using IMDSv1.");
            // This just means that metadata cannot be obtained using IMDSv2:
            // https://docs.aws.amazon.com/AWSEC2/latest/UserGuide/configuring-instance-metadata-service.html#instance-metadata-v1-vs-v2
            return null;
        }

        private async Task<string> GetMetadata(IHttpClientWrap httpClient,
                                               string token,
                                               CancellationToken cancellationToken)
        {
            foreach(var baseUri in BaseUris)
            {
                Logger.Trace(() => $"Attempting to obtain metadata from '{baseUri}'");

                // Used only in the log message; the base's ToString ends in "/", giving
                // "<base>/latest/meta-data".
                var metadataUri = baseUri.ToString() + "latest/meta-data";
                try
                {
                    var metadataJson = await GetMetadata(httpClient, token, baseUri, cancellationToken);
                    // A null result, meaning some key failed on this base, or an empty result
                    // sends the loop to the next base.
                    if(!string.IsNullOrEmpty(metadataJson))
                    {
                        return metadataJson;
                    }
                }
                catch (HttpRequestException httpRequestException)
                {
                    Logger.Debug(() => $"Could not obtain metadata from '{metadataUri}': {httpRequestException}");
                }
            }
            // Null is returned only after every base has failed or thrown HttpRequestException.
            return null;
        }

        private async Task<string> GetMetadata(IHttpClientWrap httpClient,
                                               string token,
                                               Uri baseUri,
                                               CancellationToken cancellationToken)
        {
            // A fresh object for each base, so values from a base that later fails are never mixed
            // into another base's result.
            JObject metadata = new JObject();
            foreach (var key in MetadataKeysToRetrieve)
            {
                var uriValuePair = new
                {
                    key = key,
                    uri = new Uri(baseUri, "latest/meta-data/" + key)
                };
                Logger.Trace(() => $"Attempting to obtain '{uriValuePair.key}' from '{uriValuePair.uri}'");

                using (var request = new HttpRequestMessage(HttpMethod.Get, uriValuePair.uri))
                {
                    // The token header is added only when a token was obtained; otherwise the
                    // request is a plain IMDSv1 GET.
                    if (!string.IsNullOrEmpty(token))
                    {
                        request.Headers.TryAddWithoutValidation("X-aws-ec2-metadata-token", token);
                    }
                    await _requestRateLimiter.PauseForRateLimiting(cancellationToken);

                    using (var response = await httpClient.SendAsync(request, cancellationToken))
                    {
                        if (response.IsSuccessStatusCode
                            && response.Content != null)
                        {
                            string value = await response.Content.ReadAsStringAsync();
                            // A successful but empty value is skipped, not treated as failure, so
                            // that key is left out of the JSON.
                            if (!string.IsNullOrEmpty(value))
                            {
                                metadata.Add(uriValuePair.key, value);
                            }
                        }
                        else
                        {
                            // One failing key discards the whole base: if "ami-id" succeeds but
                            // "hostname" returns 404, null is returned and the next base starts
                            // over from an empty object.
                            Logger.Warn($"The '{uriValuePair.key}' metadata value could not be retrieved from '{uriValuePair.uri}' (StatusCode: {response.StatusCode}, Reason: '{response.ReasonPhrase}')");
                            return null;
                        }
                    }
                }
            }

            // Keys appear in MetadataKeysToRetrieve order, and the JSON is indented because
            // JObject.ToString uses indented formatting by default.
            return metadata.ToString();
        }
    }
}
