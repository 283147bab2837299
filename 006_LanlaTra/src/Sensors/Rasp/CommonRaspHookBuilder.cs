/*
 * Maps a policy rule's name to the handler object that runs when the hooked method is entered or
 * left. A name it does not know gives null, which lets RaspEventController try the next builder
 * and finally fall back to a do-nothing handler. Enter names and leave names are separate sets:
 * the xxe-dtd-end names have only leave handlers.
 */
using LanlaTra.Rasp.Rules.CmdInjection;
using DalteNo.Policy;
using DalteNo.Policy.Rasp;

using LanlaTra.Sensors.Rasp.MethodEventHandlers;
using LanlaTra.Sensors.Rasp.Rules.Deserialization;
using LanlaTra.Sensors.Rasp.Rules.Pathtraversal;
using LanlaTra.Sensors.Rasp.Rules.Xxe;

using LanlaTra.Plugins.Rasp.Rules.Sqlinjection;
using LanlaTra.Plugins.Rasp.Rules.Xxe;

namespace LanlaTra.Sensors.Rasp
{
    public class CommonRaspHookBuilder : IRaspHookBuilder
    {
        public IMethodEnter GetMethodEnterHandlerForRule(RaspRule rule)
        {
            // Matching is by exact, case-sensitive name.
            switch (rule.Name)
            {
                case "sql-injection":
                    return new DbQueryExecuteEnter();

                case "cmd-injection":
                    return new ProcessStartEnter();

                case "path-traversal":
                    return new FileOpenEnter();

                // This name gets a different handler class from plain path-traversal.
                case "path-traversal-12":
                    return new FileOpenTwoParamsEnter();

                case "xxe-read":
                    return new XmlReadEnter();

                case "xxe-dtd-start":
                    return new XxeDtdParseEnter();

                case "xxe-dtd-clr2":
                    return new XxeDtdClr2Enter();

                // The deserialization rules share one handler class. Each passes a serializer
                // label, an index and a type.
                case "des-json-net":
                    return new DeserializationMethodEnter("JSON.NET", 1, typeof(string));

                case "des-binary":
                    return new DeserializationMethodEnter("BinaryFormatter", 1, typeof(string));

                case "des-xml":
                    return new DeserializationMethodEnter("XmlSerializer", 0, typeof(System.Type));

                case "des-data-contract":
                    return new DeserializationMethodEnter("DataContractSerializer", 0, typeof(System.Type));

                case "des-net-data-contract":
                    return new DeserializationMethodEnter("NetDataContractSerializer", 0, typeof(System.Type));

                case "des-javascript":
                    return new DeserializationMethodEnter("JavaScriptSerializer", 0, typeof(string));

                case "des-soap":
                    return new DeserializationMethodEnter("SoapFormatter", 1, typeof(string));

                // Null means this builder does not handle the rule; it is not an error.
                default:
                    return null;
            }
        }

        public IRaspAfterEventHandler GetMethodLeaveHandlerForRule(RaspRule rule)
        {
            switch (rule.Name)
            {
                case "xxe-dtd-end":
                    return new DtdEventHandler(false);

                // The async DTD end uses the same handler class, built with true.
                case "xxe-dtd-end-async":
                    return new DtdEventHandler(true);

                default:
                    return null;
            }
        }
    }
}
