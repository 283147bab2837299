/*
 * Splits request data into named input parts for protection rules. ParseString returns parts only
 * when the text parses as XML. ParseModelObject flattens a model object through TypeReflection,
 * breaks any XML-looking values into their own parts, and can skip values that IsSafe accepts.
 * Both methods are lazy iterators, so no work, including reading the current request's content
 * type, happens until the result is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Model.Http;
using LanlaTra.Sensors.BodyParsing;
using DalteNo.Logs;
using DalteNo.Configurations;

namespace LanlaTra.Protect.StructuredDataParsing;

public partial class StructuredDataInputParser : IStructuredDataInputParser
{
    private readonly TypeReflection _typeReflection;
    private readonly IRequestContext _requestContext;
    private readonly IConfiguration _config;

    public StructuredDataInputParser(IRequestContext requestContext, IPropAndFieldInfoCache propAndFieldInfoCache, IConfiguration config)
    {
        _requestContext = requestContext;
        _config = config;
        _typeReflection = new TypeReflection(propAndFieldInfoCache, config, false);
    }

    public IEnumerable<StructuredDataInputPart> ParseString(string inputData)
    {
        // Input that does not parse as XML gives an empty sequence, not null.
        if (XmlDataParser.TryParseXmlInputs(inputData, out var xmlParseItems))
        {
            foreach (var item in xmlParseItems)
            {
                yield return item;
            }
        }
    }

    public IEnumerable<StructuredDataInputPart> ParseModelObject(object modelObject, bool skipSafeData = true)
    {
        // Runs only when enumeration begins, and a model that yields no items ends the sequence
        // immediately.
        var inputList = _typeReflection.ProcessModelObject(modelObject, false, true);

        if (inputList.Count <= 0)
        {
            yield break;
        }

        // Parts default to QUERYSTRING. A case-sensitive content-type match changes that: "xml" is
        // checked first, so "application/problem+xml" gives XML and "application/json" gives JSON.
        var currentRequestBodyType = UserInputType.QUERYSTRING;

        var requestContentType = _requestContext.Current?.ContentType;
        if (!string.IsNullOrEmpty(requestContentType))
        {
            if (requestContentType.Contains("xml"))
            {
                currentRequestBodyType = UserInputType.XML;
            }
            else if (requestContentType.Contains("json"))
            {
                currentRequestBodyType = UserInputType.JSON;
            }
        }

        for (var i = 0; i < inputList.Count; i++)
        {
            var item = inputList[i];
            // first attempt to see if the current input has XML
            if (XmlDataParser.TryParseXmlInputs(item.Value, out var xmlParseItems))
            {
                foreach (var xmlItem in xmlParseItems)
                {
                    // XML special parsing needs to take care of safe value skipping
                    if (skipSafeData && IsSafe(xmlItem.Value))
                    {
                        continue;
                    }
                    yield return xmlItem;
                }

                continue;
            }

            // fallthrough case for non-XML inputs
            if (skipSafeData && IsSafe(item.Value))
            {
                continue;
            }

            // Non-XML items take the body type chosen from the content type, not a type of their
            // own.
            yield return new StructuredDataInputPart(item.Name, item.Value, currentRequestBodyType);
        }
    }

    public void Dispose()
    {
        // Only the TypeReflection created in the constructor is disposed.
        _typeReflection?.Dispose();
    }
}
