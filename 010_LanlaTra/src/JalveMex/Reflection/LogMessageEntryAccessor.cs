/*
 * Reads the Message of a console logger message entry, a public field bound through reflection in
 * the constructor. A null instance or failed binding leaves the getter null, so Message returns
 * null and IsFullyBound is false.
 */
using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    public class LogMessageEntryAccessor : ILogMessageEntryAccessor
    {
        public bool IsFullyBound
        {
            get
            {
                return Instance != null &&
                       _getMessageFieldDelegate != null;
            }
        }

        public object Instance { get; set; }

        public string Message
        {
            get
            {
                if (_getMessageFieldDelegate == null)
                {
                    return null;
                }
                // Each read goes through the getter bound to the instance given to the
                // constructor.
                return _getMessageFieldDelegate();
            }
        }

        public LogMessageEntryAccessor(object instance)
        {
            Instance = instance;
            if (instance != null)
            {
                var accessor = Reflect.OnInstance(instance, $"Microsoft.Extensions.Logging.Console.LogMessageEntry");
                if (!accessor.CanBind)
                {
                    return;
                }
                // Message is bound with ForField rather than ForProperty because the entry exposes
                // it as a public field.
                _getMessageFieldDelegate = accessor
                                           .ForField("Message", BindingFlags.Instance | BindingFlags.Public)
                                           .BuildGetValueDelegate<string>();
            }
        }

        private readonly Func<string> _getMessageFieldDelegate;
    }
}
