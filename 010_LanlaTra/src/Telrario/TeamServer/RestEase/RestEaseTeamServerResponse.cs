using System;
using System.Net;
using RestEase;
using Newtonsoft.Json;
using NLog;

namespace Telrario.TeamServer.RestEase
{
    public class Base64UrlSerializer : RequestPathParamSerializer
    {
        private static readonly char[] EqualsSignChar = new char[] { '=' };

        public override string? SerializePathParam<T>(T value, RequestPathParamSerializerInfo info)
        {
            // Only strings are encoded. Other values go through ToString unencoded, and a null
            // value stays null.
            return value switch
            {
                string originalString => EncodeUrlValue(originalString),
                _ => value?.ToString()
            };
        }
        private static string EncodeUrlValue(string value)
        {
            // Standard Base64 with padding removed and '+' and '/' swapped for '-' and '_', so the
            // value holds no characters that break a URL path. For example, "a?" becomes "YT8"
            // rather than "YT8=".
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value)).TrimEnd(EqualsSignChar).Replace('+', '-').Replace('/', '_');
        }
    }

    /// <summary>
    /// Holds the transport outcome of a call that has no body. Retry delay is null when the reply
    /// gave no relative Retry-After.
    /// </summary>
    public record RestEaseTeamServerResponse
    {
        public RestEaseTeamServerResponse(bool IsSuccessStatusCode, HttpStatusCode StatusCode, TimeSpan? RetryAfterHeaderValue, Uri RequestUri)
        {
            this.IsSuccessStatusCode = IsSuccessStatusCode;
            this.StatusCode = StatusCode;
            this.RetryAfterHeaderValue = RetryAfterHeaderValue;
            this.RequestUri = RequestUri;
        }

        public bool IsSuccessStatusCode { get; init; }

        public HttpStatusCode StatusCode { get; init; }

        public TimeSpan? RetryAfterHeaderValue { get; init; }

        public Uri RequestUri { get; init; }

        public void Deconstruct(out bool IsSuccessStatusCode, out HttpStatusCode StatusCode, out TimeSpan? RetryAfterHeaderValue, out Uri RequestUri)
        {
            IsSuccessStatusCode = this.IsSuccessStatusCode;
            StatusCode = this.StatusCode;
            RetryAfterHeaderValue = this.RetryAfterHeaderValue;
            RequestUri = this.RequestUri;
        }
    }

    /// <summary>
    /// The constructor parameter order must stay as it is, because the deserializer creates this
    /// type through reflection with the arguments in exactly this order.
    /// </summary>
    public record RestEaseTeamServerResponse<T> : RestEaseTeamServerResponse
    {
        public RestEaseTeamServerResponse(bool IsSuccessStatusCode, HttpStatusCode StatusCode, TimeSpan? RetryAfterHeaderValue, Uri RequestUri, T Content)
            : base(IsSuccessStatusCode, StatusCode, RetryAfterHeaderValue, RequestUri)
        {
            this.Content = Content;
        }

        public T Content { get; init; }

        public void Deconstruct(out bool IsSuccessStatusCode, out HttpStatusCode StatusCode, out TimeSpan? RetryAfterHeaderValue, out Uri RequestUri, out T Content)
        {
            IsSuccessStatusCode = this.IsSuccessStatusCode;
            StatusCode = this.StatusCode;
            RetryAfterHeaderValue = this.RetryAfterHeaderValue;
            RequestUri = this.RequestUri;
            Content = this.Content;
        }
    }
}
