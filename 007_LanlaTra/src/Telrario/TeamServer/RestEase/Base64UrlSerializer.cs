using RestEase;
using System;
using System.Text;

namespace Telrario.TeamServer.RestEase
{
    public class Base64UrlSerializer : RequestPathParamSerializer
    {
        private static readonly char[] EqualsSignChar = new[]{'='};

        /// <summary>
        /// Only strings are Base64-encoded; other values fall back to ToString, and a null value
        /// yields null.
        /// </summary>
        public override string SerializePathParam<T>(T value, RequestPathParamSerializerInfo info)
            => value is string str
                ? EncodeUrlValue(str)
                : value?.ToString();

        /// <summary>
        /// Padding is trimmed and '+' and '/' become '-' and '_' so the value can sit in a URL
        /// path.
        /// </summary>
        private static string EncodeUrlValue(string value)
            => Convert.ToBase64String(Encoding.UTF8.GetBytes(value))
                     .TrimEnd(EqualsSignChar)
                     .Replace('+', '-')
                     .Replace('/', '_');
    }
}
