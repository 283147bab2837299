/*
 * Carries an application build context to event subscribers through the standard EventArgs
 * pattern.
 */
using System;

namespace JalveMex
{
    public class ApplicationContextEventArgs : EventArgs
    {
        public IApplicationBuildContext BuildContext { get; }

        public ApplicationContextEventArgs(IApplicationBuildContext buildContext)
        {
            BuildContext = buildContext;
        }
    }
}
