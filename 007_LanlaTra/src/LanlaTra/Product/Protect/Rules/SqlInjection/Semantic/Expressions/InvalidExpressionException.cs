/*
 * Exception type for expressions that cannot be handled. It has the standard constructors plus the
 * protected serialization constructor that a [Serializable] exception needs for deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions
{
    [Serializable]
    public class InvalidExpressionException : Exception
    {
        public InvalidExpressionException()
        {
        }

        public InvalidExpressionException(string message) : base(message)
        {
        }

        public InvalidExpressionException(string message, Exception inner) : base(message, inner)
        {
        }

        protected InvalidExpressionException(
          SerializationInfo info,
          StreamingContext context) : base(info, context)
        {
        }
    }
}
