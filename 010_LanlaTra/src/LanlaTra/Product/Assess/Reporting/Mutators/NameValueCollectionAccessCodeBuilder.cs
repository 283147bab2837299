using System.Globalization;

namespace LanlaTra.Product.Assess.Reporting.Mutators
{
    /// <summary>
    /// From the signature of the call that returned the collection, for example
    /// "Microsoft.AspNetCore.Http.IQueryCollection Microsoft.AspNetCore.Http.HttpRequest.get_Query()",
    /// and the key "id" it writes HttpRequest.Query["id"]; an integer index is written without quotes.
    /// </summary>
    public class NameValueCollectionAccessCodeBuilder : INameValueCollectionAccessCodeBuilder
    {
        public string Build(string collectionSourceSignature, string keyOrIndex)
        {
            return GetCollectionExpression(collectionSourceSignature) + "[" + FormatKey(keyOrIndex) + "]";
        }

        private static string GetCollectionExpression(string signature)
        {
            if (string.IsNullOrEmpty(signature))
            {
                return string.Empty;
            }

            // The declaring type and method follow the return type, up to the parameter list.
            var parameterStart = signature.IndexOf('(');
            var methodPart = parameterStart >= 0 ? signature.Substring(0, parameterStart) : signature;
            var returnTypeEnd = methodPart.LastIndexOf(' ');
            if (returnTypeEnd >= 0)
            {
                methodPart = methodPart.Substring(returnTypeEnd + 1);
            }

            var methodStart = methodPart.LastIndexOf('.');
            if (methodStart < 0)
            {
                return methodPart;
            }

            var method = methodPart.Substring(methodStart + 1);
            var typeName = methodPart.Substring(0, methodStart);
            var typeStart = typeName.LastIndexOf('.');
            if (typeStart >= 0)
            {
                typeName = typeName.Substring(typeStart + 1);
            }

            // A property getter reads as the property.
            if (method.StartsWith("get_"))
            {
                method = method.Substring(4);
            }
            else
            {
                method += "()";
            }

            return typeName + "." + method;
        }

        private static string FormatKey(string keyOrIndex)
        {
            if (keyOrIndex != null && int.TryParse(keyOrIndex, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            {
                return keyOrIndex;
            }

            return "\"" + (keyOrIndex ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
