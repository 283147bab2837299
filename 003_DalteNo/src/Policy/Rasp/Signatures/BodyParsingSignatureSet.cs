/*
 * Yields rules lazily, one per iteration, each naming a request-body binding or deserialization
 * method from ASP.NET Web API, WCF or ASMX by its full signature and labelling one of its values
 * as the source.
 */
using System.Collections.Generic;
using DalteNo.Policy;
using DalteNo.Policy.Rasp;
using DalteNo.Policy.Dataflow;

namespace DalteNo.Policy.Rasp.Signatures
{
    public class BodyParsingSignatureSet : IRaspSignatureSet
    {
        public IEnumerable<RaspRule> GetSignatures()
        {
            yield return new RaspRule("api-body-parsing-web-api", "void System.Web.Http.Controllers.HttpParameterBinding.SetValue(System.Web.Http.Controllers.HttpActionContext,System.Object)", false, true, new DataPointer("source", DataPointerType.Parameter, 1), false);
            // Both WCF formatter methods share one rule id, so the id alone cannot tell which
            // method matched; each signature is still returned as a separate rule.
            yield return new RaspRule("api-body-parsing-wcf", "void System.ServiceModel.Dispatcher.OperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])", false, true, new DataPointer("source", DataPointerType.Parameter, 1), false);
            yield return new RaspRule("api-body-parsing-wcf", "void System.ServiceModel.Dispatcher.PrimitiveOperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])", false, true, new DataPointer("source", DataPointerType.Parameter, 1), false);
            // Unlike the rules above, this one takes its source from the method's return value,
            // the parsed parameter array, rather than a parameter index.
            yield return new RaspRule("api-body-parsing-asmx", "System.Object[] System.Web.Services.Protocols.ServerProtocol.ReadParameters()", true, true, new DataPointer("source", DataPointerType.Return), true);
        }
    }
}
