using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.ServerFile
{
    public interface ICrossDomainPolicyAnalyzer
    {
        FindingSensors Analyze(string crossDomainXml);
    }
}
