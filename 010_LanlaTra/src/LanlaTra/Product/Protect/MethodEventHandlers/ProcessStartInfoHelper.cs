using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using DalteNo.Logs;
using NLog;
using LanlaTra.Product.Protect.Rules.CmdInjection;

namespace LanlaTra.Product.Protect.MethodEventHandlers
{
    /// Helper to work with the internals of a <see cref="ProcessStartInfo"/>.
    public class ProcessStartInfoHelper : IProcessStartInfoHelper
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ProcessStartInfoHelper");

        /// Try to fetch the arguments list.
        /// There is no property exposed for this so must fetch it via the field it self.
        /// Note: Only available in NetCore 3+.
        /// Note: You cannot use the property arguments and this together.
        public ICollection<string> GetArgumentList(ProcessStartInfo processStartInfo)
        {
            // GetProperty is very slow so cache the result
            if (_argumentListGetter == null)
            {
                try
                {
                    _argumentListGetter = typeof(ProcessStartInfo).GetProperty("ArgumentList", BindingFlags.Instance | BindingFlags.Public);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Failed to get ArgumentList property for ProcessStartInfo");
                }
            }

            if (_argumentListGetter == null)
            {
                return null;
            }

            // The value is cast to Collection<string>; any other runtime type gives null, which
            // the caller treats as no list.
            return _argumentListGetter.GetValue(processStartInfo) as Collection<string>;
        }

        /// <summary>
        /// Not synchronized; concurrent first calls may both look the property up, which only
        /// repeats the same work.
        /// </summary>
        private PropertyInfo _argumentListGetter;
    }
}
