namespace LanlaTra.AspNet.Assess.FileAnalysis.ServerConfig
{
    public interface IApplicationHostConfigBuilder
    {
        bool TryBuild(out IApplicationHostConfig applicationHostConfig);
    }
}
