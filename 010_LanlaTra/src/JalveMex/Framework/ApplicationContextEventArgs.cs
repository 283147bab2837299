/*
 * Carries the application build context to handlers of the application-started event.
 */
using System;

namespace JalveMex.Framework
{
    public class ApplicationContextEventArgs : EventArgs
    {
        public IApplicationBuildContext BuildContext { get; }

        public ApplicationContextEventArgs(
            IApplicationBuildContext buildContext)
        {
            BuildContext = buildContext;
        }
    }
}
