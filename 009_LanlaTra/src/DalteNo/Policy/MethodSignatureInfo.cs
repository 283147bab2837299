/*
 * Holds the parts of a method signature and gives its text form: either the string passed to the
 * constructor, or one assembled from ReturnType, ClassType, MethodName and ParameterTypes the
 * first time it is asked for.
 */
using System.Text;

namespace DalteNo.Policy
{
    public class MethodSignatureInfo
    {
        /// <summary>
        /// Once this is non-empty, GetSignature returns it as is, so later changes to the part
        /// properties do not affect the text.
        /// </summary>
        private string _signature;

        public MethodSignatureInfo() { }

        public MethodSignatureInfo(string sig)
        {
            _signature = sig;
        }

        public string ReturnType { get; set; }

        public string ClassType { get; set; }

        public string MethodName { get; set; }

        public string[] ParameterTypes { get; set; }

        public string GetSignature()
        {
            // For example, ReturnType "void", ClassType "A.B", MethodName "Run" and ParameterTypes
            // {"System.String","System.Int32"} give "void A.B.Run(System.String,System.Int32)".
            // Null ParameterTypes give "()".
            if (string.IsNullOrEmpty(_signature))
            {
                var sb = new StringBuilder(ReturnType).Append(" ");
                {
                    sb.Append(ClassType);
                    {
                        sb.Append(".");
                        sb.Append(MethodName);
                        {
                            sb.Append("(");

                            if (ParameterTypes != null)
                            {
                                // Parameter types are appended separated by commas, matching a
                                // comma-separated input signature.
                                for (var i = 0; i < ParameterTypes.Length; i++)
                                {
                                    if (i > 0)
                                    {
                                        sb.Append(",");
                                    }
                                    sb.Append(ParameterTypes[i]);
                                }
                            }

                            sb.Append(")");
                        }
                    }
                }

                _signature = sb.ToString();
            }
            
            return _signature;
        }

        public override string ToString()
        {
            return GetSignature();
        }
    }
}
