using System.Collections.Generic;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Protect.StructuredDataParsing
{
    /// <summary>
    /// Turns structured request data into individual inputs that protect rules can evaluate.
    /// </summary>
    public interface IStructuredDataInputParser
    {
        /// <summary>
        /// Parses raw string data into individual input parts or user inputs.
        /// </summary>
        IEnumerable<StructuredDataInputPart> ParseString(string inputData);

        /// <summary>
        /// Parses model object to the user inputs checks object builded with json content type
        /// </summary>
        IEnumerable<StructuredDataInputPart> ParseModelObject(object modelObject, UserInputType inputType, string parameterName, bool skipSafeData = true);
    }
}
