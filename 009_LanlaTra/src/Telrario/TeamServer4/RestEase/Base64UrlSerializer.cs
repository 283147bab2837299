/*
 * Sends string path parameters to RestEase as unpadded, URL-safe Base64 of their UTF-8 bytes, and
 * sends any other value as its ToString text.
 */
using RestEase;
using System;
using System.Text;

namespace Telrario.TeamServer4.RestEase
{
    public class Base64UrlSerializer : RequestPathParamSerializer
    {
        public override string SerializePathParam<T>(T value, RequestPathParamSerializerInfo info)
        {
            if (value is string v)
            {
                return Encode(v);
            }
            return value.ToString();
        }

        private static string Encode(string plainText)
        {
            string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
            char[] padding = new[] { '=' };
            // Strips '=' padding, then swaps '+' and '/' for '-' and '_'. For example, "hi?" gives
            // "aGk/" and then "aGk_", and "a" gives "YQ==" and then "YQ".
            return base64.TrimEnd(padding).Replace('+', '-').Replace('/', '_');
        }
    }
}
