using System;
using System.Runtime.Serialization;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions
{
    /// <summary>
    /// Exception for semantic SQL tree invalid expressions.
    /// </summary>
    /// <seealso cref="System.Exception" />
    /// <seealso cref="ISerializable" />
    [Serializable]
    public class InvalidExpressionException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidExpressionException"/> class.
        /// </summary>
        public InvalidExpressionException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidExpressionException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public InvalidExpressionException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidExpressionException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="inner">The inner.</param>
        public InvalidExpressionException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidExpressionException"/> class.
        /// This constructor is needed for serialization.
        /// </summary>
        /// <param name="info">The information.</param>
        /// <param name="context">The context.</param>
        protected InvalidExpressionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
