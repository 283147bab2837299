/*
 * Splits request input into name/value parts tagged with an input type, so each part can be
 * checked on its own. Raw strings yield parts only when XmlDataParser accepts them as XML. Model
 * objects are walked by the reflection helper into named values. Values that parse as XML are
 * expanded into their XML parts, and the rest keep the caller's type or one inferred from the
 * request content type. Empty or short alphanumeric values are dropped unless skipSafeData is
 * false, and both methods are lazy iterators that do their work only while being enumerated.
 */
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Product.Shared.BodyParsing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Protect.StructuredDataParsing
{
    public class StructuredDataInputParser : IStructuredDataInputParser, IDisposable
    {
        private readonly TypeReflection _typeReflection;

        private readonly IThreadDataContainer _threadDataContainer;

        public StructuredDataInputParser(IThreadDataContainer threadDataContainer, IPropAndFieldInfoCache propAndFieldInfoCache, IConfiguration config)
        {
            _threadDataContainer = threadDataContainer;
            // The helper belongs to this parser and is released in Dispose.
            _typeReflection = new TypeReflection(propAndFieldInfoCache, config, false);
        }

        /// <summary>
        /// Yields nothing when the input is not accepted as XML, because no other format is tried.
        /// </summary>
        public IEnumerable<StructuredDataInputPart> ParseString(string inputData)
        {
            if (XmlDataParser.TryParseXmlInputs(inputData, out var xmlInputs))
            {
                foreach (var xmlInput in xmlInputs)
                {
                    yield return xmlInput;
                }
            }
        }

        public IEnumerable<StructuredDataInputPart> ParseModelObject(
            object modelObject,
            UserInputType inputType,
            string parameterName,
            bool skipSafeData = true)
        {
            var foundData = _typeReflection.ProcessModelObject(modelObject, false, parameterName, true);

            if (foundData.Count > 0)
            {
                // Inference runs only when reflection found values, and before any part is
                // yielded. "xml" is checked first, so a content type containing both words becomes
                // XML_VALUE, and one containing neither stays UNKNOWN.
                if (inputType == UserInputType.UNKNOWN)
                {
                    // Read during enumeration, so the enumerating thread's data is used, and a
                    // missing request leaves the type UNKNOWN.
                    var contentType = _threadDataContainer.ThreadData.Request?.ContentType;
                    if (!string.IsNullOrEmpty(contentType))
                    {
                        if (contentType.Contains("xml"))
                        {
                            inputType = UserInputType.XML_VALUE;
                        }
                        else if (contentType.Contains("json"))
                        {
                            inputType = UserInputType.JSON_VALUE;
                        }
                    }
                }

                foreach (var foundDataValue in foundData)
                {
                    // XML parts are yielded as the parser built them, so inputType is not applied
                    // to them.
                    if (XmlDataParser.TryParseXmlInputs(foundDataValue.Value, out var xmlInputs))
                    {
                        foreach (var xmlInput in xmlInputs)
                        {
                            if (skipSafeData && IsSafe(xmlInput.Value))
                            {
                                continue;
                            }

                            yield return xmlInput;
                        }
                    }
                    else
                    {
                        if (skipSafeData && IsSafe(foundDataValue.Value))
                        {
                            continue;
                        }

                        yield return new StructuredDataInputPart(foundDataValue.Name, foundDataValue.Value, inputType);
                    }
                }
            }
        }

        /// <summary>
        /// Example: "abc123" is safe, "abc-123" is not because of '-', and any value of 15 or more
        /// characters is never safe, even if it is all letters and digits.
        /// </summary>
        private static bool IsSafe(string xmlValue)
        {
            if (string.IsNullOrEmpty(xmlValue))
            {
                return true;
            }

            if (xmlValue.Length < 15)
            {
                return xmlValue.All(char.IsLetterOrDigit);
            }

            return false;
        }

        public void Dispose()
        {
            _typeReflection.Dispose();
        }
    }

    /// <summary>
    /// One named value and its input type, as produced by either parse path.
    /// </summary>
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
