/*
 * Flattens a dictionary that maps each CTF input-origin source type to a list of source names into
 * one flat list of sensor EventSourceDTO records. The public Convert walks each dictionary entry
 * and maps its key once through the private enum overload. It then reuses that mapped type for
 * every name in the entry's list. The output order follows the dictionary's enumeration. No state
 * is kept between calls.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using CTF = DalteNo.TeamServerMessages.Finding;
using Model = LanlaTra.Model;

namespace LanlaTra.Assess.Reporting.Conversion
{
    /// <summary>
    /// Conversions from CTF EventSource objects to sensor representation.
    /// </summary>
    public static class EventSourceConverter
    {
        /// <summary>
        /// Converts the specified EventSource instance.
        /// </summary>
        /// <param name="src">Dictionary containing values.</param>
        /// <returns>Sensor EventSourceDTO instance.</returns>
        public static List<Model.EventSourceDTO> Convert(ConcurrentDictionary<CTF.Event.InputOriginSourceType, List<string>> src)
        {
            if (src == null)
            {
                // A null dictionary gives null rather than an empty list, while an empty
                // dictionary gives an empty list, so callers see the two cases differently.
                return null;
            }

            List<Model.EventSourceDTO> target = new List<Model.EventSourceDTO>();

            foreach (var pair in src)
            {
                // The key is mapped once per entry, and every name in that entry shares the
                // result.
                var eventSourceType = Convert(pair.Key);

                // Each name becomes its own DTO, duplicates included. For example, HEADER mapped
                // to ["a", "b"] yields two entries of type Header, one named "a" and one named
                // "b".
                for (var i = 0; i < pair.Value.Count; i++)
                {
                    target.Add(new Model.EventSourceDTO { SourceType = eventSourceType, SourceName = pair.Value[i] });
                }
            }
            return target;
        }

        /// <summary>
        /// Maps each CTF source type to the sensor enum member with the matching meaning.
        /// </summary>
        private static Model.EventSourceType Convert(CTF.Event.InputOriginSourceType inputType)
        {
            switch (inputType)
            {
                case CTF.Event.InputOriginSourceType.BODY:
                    return Model.EventSourceType.Body;
                case CTF.Event.InputOriginSourceType.COOKIE:
                    return Model.EventSourceType.Cookie;
                case CTF.Event.InputOriginSourceType.COOKIE_KEY:
                    return Model.EventSourceType.CookieKey;
                case CTF.Event.InputOriginSourceType.HEADER:
                    return Model.EventSourceType.Header;
                case CTF.Event.InputOriginSourceType.HEADER_KEY:
                    return Model.EventSourceType.HeaderKey;
                case CTF.Event.InputOriginSourceType.OTHER:
                    return Model.EventSourceType.Other;
                case CTF.Event.InputOriginSourceType.PARAMETER:
                    return Model.EventSourceType.Parameter;
                case CTF.Event.InputOriginSourceType.PARAMETER_KEY:
                    return Model.EventSourceType.ParameterKey;
                case CTF.Event.InputOriginSourceType.QUERYSTRING:
                    return Model.EventSourceType.Querystring;
                case CTF.Event.InputOriginSourceType.SERVER_VARIABLE:
                    return Model.EventSourceType.ServerVariable;
                case CTF.Event.InputOriginSourceType.TAINTED_DATABASE:
                    return Model.EventSourceType.TaintedDatabase;
                case CTF.Event.InputOriginSourceType.URI:
                    return Model.EventSourceType.Uri;
                case CTF.Event.InputOriginSourceType.WEBSOCKET:
                    return Model.EventSourceType.Websocket;
                // Any value without a case, including an integer cast to the enum, maps to Unknown
                // instead of throwing.
                default:
                    return Model.EventSourceType.Unknown;
            }
        }
    }
}
