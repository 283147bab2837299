/*
 * Serializes RestEase path parameters, sending string values as unpadded base64url of their UTF-8
 * bytes.
 */
using System;
using System.Text;
using RestEase;

namespace Telrario.TeamServer4.RestEase
{
	public class Base64UrlSerializer : RequestPathParamSerializer
	{
		private static readonly char[] EqualsSignChar = {'='};

		public override string SerializePathParam<T>(T value, RequestPathParamSerializerInfo info)
		{
			if (value is string str)
			{
				return EncodeUrlValue(str);
			}

			return value.ToString();
		}

		private static string EncodeUrlValue(string value)
		{
			// Example: "a" encodes to "YQ==", and trimming the padding gives "YQ"; '+' and '/'
			// become '-' and '_'.
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(value)).TrimEnd(EqualsSignChar).Replace('+', '-').Replace('/', '_');
		}
	}
}
