/*
 * Carries an application build context as an event's payload.
 */
using JalveMex.Framework;

namespace JalveMex
{
    public class ApplicationBuiltEventArgs
    {
        public IApplicationBuildContext BuildContext { get; set; }
    }
}
