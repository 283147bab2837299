/*
 * Flattens a map from input origin type to source names into one EventSourceDTO per name,
 * translating each origin type to the message enum. A null map gives null and an empty map gives
 * an empty list. Output order follows the dictionary's enumeration. For example, COOKIE with names
 * "a" and "b" yields two DTOs, both of type COOKIE.
 */
using System.Collections.Concurrent;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages.Finding.Event;
using System.Collections.Generic;

namespace LanlaTra.Assess.Reporting.Conversion
{
    public static class EventSourceConverter
    {
        public static List<EventSourceDTO> Convert(ConcurrentDictionary<InputOriginSourceType, List<string>> src)
        {
            if (src is null)
            {
                return null;
            }

            var result = new List<EventSourceDTO>();
            foreach (KeyValuePair<InputOriginSourceType, List<string>> pair in src)
            {
                EventSourceType type = Convert(pair.Key);
                for (var i = 0; i < pair.Value.Count; i++)
                {
                    result.Add(new EventSourceDTO
                    {
                        SourceType = type,
                        SourceName = pair.Value[i]
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Maps each listed origin type to the same-named message value. Any other type, including
        /// UNKNOWN, becomes INVALID.
        /// </summary>
        private static EventSourceType Convert(InputOriginSourceType inputType)
        {
            switch (inputType)
            {
                case InputOriginSourceType.PARAMETER:
                    return Common.SensorsMessages.EventSourceType.PARAMETER;
                case InputOriginSourceType.QUERYSTRING:
                    return Common.SensorsMessages.EventSourceType.QUERYSTRING;
                case InputOriginSourceType.FORMFIELD:
                    return Common.SensorsMessages.EventSourceType.FORMFIELD;
                case InputOriginSourceType.COOKIE:
                    return Common.SensorsMessages.EventSourceType.COOKIE;
                case InputOriginSourceType.HEADER:
                    return Common.SensorsMessages.EventSourceType.HEADER;
                case InputOriginSourceType.URI:
                    return Common.SensorsMessages.EventSourceType.URI;
                case InputOriginSourceType.PATHPARAM:
                    return Common.SensorsMessages.EventSourceType.PATHPARAM;
                case InputOriginSourceType.PART:
                    return Common.SensorsMessages.EventSourceType.PART;
                case InputOriginSourceType.EXPRESSION:
                    return Common.SensorsMessages.EventSourceType.EXPRESSION;
                case InputOriginSourceType.ENVIRONMENT:
                    return Common.SensorsMessages.EventSourceType.ENVIRONMENT;
                case InputOriginSourceType.QUEUE:
                    return Common.SensorsMessages.EventSourceType.QUEUE;
                case InputOriginSourceType.QUEUENAME:
                    return Common.SensorsMessages.EventSourceType.QUEUENAME;
                case InputOriginSourceType.SESSION:
                    return Common.SensorsMessages.EventSourceType.SESSION;
                default:
                    return Common.SensorsMessages.EventSourceType.INVALID;
            }
        }
    }
}
