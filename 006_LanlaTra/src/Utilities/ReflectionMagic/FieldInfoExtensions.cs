using System;
using System.Reflection;

namespace LanlaTra.Utilities.ReflectionMagic
{
    [Obsolete("Will be made internal in a future release.")]
    public static class FieldInfoExtensions
    {
        /// <summary>
        /// Make a <see cref="FieldInfo" /> actually look like any other normal field.
        /// </summary>
        /// <param name="info">The info to cast from.</param>
        /// <returns>An <see cref="IProperty" /> instance as a representation of <paramref name="info" />.</returns>
        [Obsolete(
            "This is an internal API. If you are using this consider opening an issue on GitHub.")]
        public static IProperty ToIProperty(this FieldInfo info)
        {
            // A null info throws ArgumentNullException from the Field constructor.
            return new Field(info);
        }
    }
}
