using System;

namespace NLog
{
    /// <summary>
    /// Global Diagnostics Context - forwards to <see cref="GlobalDiagnosticsContext"/>.
    /// </summary>
    [Obsolete("Use GlobalDiagnosticsContext class instead. Marked obsolete on NLog 2.0")]
    public static class GDC
    {
        /// <summary>
        /// Sets the global diagnostics context item to the specified value.
        /// </summary>
        /// <param name="item">Item name.</param>
        /// <param name="value">Item value.</param>
        public static void Set(string item, string value)
        {
            // Forwards only and holds no state, so this class and GlobalDiagnosticsContext share
            // one context.
            GlobalDiagnosticsContext.Set(item, value);
        }

        /// <summary>
        /// Gets the global diagnostics context named item.
        /// </summary>
        /// <param name="item">Item name.</param>
        /// <returns>The item value.</returns>
        public static string Get(string item)
        {
            return GlobalDiagnosticsContext.Get(item);
        }

        /// <summary>
        /// Gets the global diagnostics context named item.
        /// </summary>
        /// <param name="item">Item name.</param>
        /// <param name="formatProvider">The format provider.</param>
        /// <returns>The item value.</returns>
        public static string Get(string item, IFormatProvider formatProvider)
        {
            // The provider governs how the stored object is turned into text.
            return GlobalDiagnosticsContext.Get(item, formatProvider);
        }

        /// <summary>
        /// Gets the global diagnostics context named item.
        /// </summary>
        /// <param name="item">Item name.</param>
        /// <returns>The item object.</returns>
        public static object GetObject(string item)
        {
            // Gives back the stored object unconverted, for items set as something other than a
            // string.
            return GlobalDiagnosticsContext.GetObject(item);
        }

        /// <summary>
        /// Checks whether the specified item exists in the global diagnostics context.
        /// </summary>
        /// <param name="item">Item name.</param>
        /// <returns>A boolean indicating whether the specified item exists.</returns>
        public static bool Contains(string item)
        {
            return GlobalDiagnosticsContext.Contains(item);
        }

        /// <summary>
        /// Removes the specified item from the global diagnostics context.
        /// </summary>
        /// <param name="item">Item name.</param>
        public static void Remove(string item)
        {
            GlobalDiagnosticsContext.Remove(item);
        }

        /// <summary>
        /// Clears the content of the GDC.
        /// </summary>
        public static void Clear()
        {
            // Items set through either class are removed, because the context is shared.
            GlobalDiagnosticsContext.Clear();
        }
    }
}
