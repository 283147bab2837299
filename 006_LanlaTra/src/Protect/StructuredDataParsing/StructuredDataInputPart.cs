/*
 * Mutable holder for one parsed input: the element or member name, its value, and which kind of
 * request input it came from.
 */
using DalteNo.TeamServerMessages.ApplicationActivity;
using System;

namespace LanlaTra.Protect.StructuredDataParsing
{
    public class StructuredDataInputPart
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public UserInputType Type { get; set; }
        public StructuredDataInputPart(string name, string value, UserInputType type)
        {
            Name = name;
            Value = value;
            Type = type;
        }
    }
}
