/*
 * Empty marker attribute with no data or behaviour.
 */
using System;


namespace Microsoft.CodeAnalysis {
    internal sealed class EmbeddedAttribute : Attribute {
        public EmbeddedAttribute() {
        }
    }
}
