/*
 * Parses input into structured data parts, either from a string or from a model object tagged with
 * an input type and a parameter name. skipSafeData defaults to true.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Protect.StructuredDataParsing
{
    public interface IStructuredDataInputParser
    {
        IEnumerable<StructuredDataInputPart> ParseString(string inputData);

        IEnumerable<StructuredDataInputPart> ParseModelObject(object modelObject, UserInputType inputType, string parameterName, bool skipSafeData = true);
    }
}
