/*
 * Holds one input found while parsing a body: its kind, its name, its path in the object graph,
 * and optional original text, value and character buffer.
 */
using System.Collections.Concurrent;
using Telrario.Anltr.Tokenizers.JSon_Element;
using Telrario.Anltr.Tokenizers.XML;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.ApplicationSettings;
using DalteNo.Logs;
using LanlaTra.Sensors.AssessTelrario.Streaming;
using LanlaTra.Sensors.AssessTelrario.Normal;


namespace LanlaTra.Sensors.BodyParsing
{
    public class BodyParsingInput
    {
        public BodyParsingInputType InputType { get; set; }
        public string OriginalObject { get; set; }
        public string ObjectGraphPath { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public char[] CharArray { get; set; }

        /// <summary>
        /// Only the kind, name and path are set here; OriginalObject, Value and CharArray stay null
        /// until assigned through their setters.
        /// </summary>
        public BodyParsingInput(BodyParsingInputType inputType, string name, string objectGraphPath)
        {
            this.InputType = inputType;
            this.Name = name;
            this.ObjectGraphPath = objectGraphPath;
        }
    }
}
