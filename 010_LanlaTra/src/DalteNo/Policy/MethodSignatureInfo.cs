/*
 * Builds a method signature string of the form "ReturnType ClassType.MethodName(Param1,Param2)"
 * and caches it, where the constructor may seed the cache.
 */
using System.Text;

namespace DalteNo.Policy
{
    public class MethodSignatureInfo
    {
        public string ReturnType { get; set; }
        public string ClassType { get; set; }
        public string MethodName { get; set; }
        public string[] ParameterTypes { get; set; }
        private string _signature;

        public MethodSignatureInfo(string sig)
        {
            _signature = sig;
        }

        public string GetSignature(bool forceRecalculation = false)
        {
            // Changing the properties does not refresh a non-empty cache unless forceRecalculation
            // is true.
            if (string.IsNullOrEmpty(_signature) || forceRecalculation)
            {
                var sb = new StringBuilder(ReturnType);
                sb.Append(" ");
                sb.Append(ClassType);
                sb.Append(".");
                sb.Append(MethodName);
                sb.Append("(");
                // Null ParameterTypes gives empty parentheses.
                if (ParameterTypes != null)
                {
                    for (var i = 0; i < ParameterTypes.Length; ++i)
                    {
                        sb.Append(ParameterTypes[i]);
                        // Commas only go between entries, so ["int","string"] with "void", "A" and
                        // "Run" gives "void A.Run(int,string)".
                        if (i < ParameterTypes.Length - 1)
                        {
                            sb.Append(",");
                        }
                    }
                }
                sb.Append(")");

                _signature = sb.ToString();
            }
            return _signature;
        }

        /// <summary>
        /// Returns the cached text, building it first only when it is null or empty.
        /// </summary>
        public override string ToString()
        {
            return GetSignature();
        }
    }
}
