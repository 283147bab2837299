namespace DalteNo.Utilities {
	public class AgentLangUtil : IAgentLangUtil {
		private readonly IRuntimeUtil runtimeUtil;

		public AgentLangUtil(IRuntimeUtil runtimeUtil) {
			this.runtimeUtil = runtimeUtil;
		}
		public string GetAgentLanguage() {
			// Language string reported for the agent, picked only by whether the runtime is .NET
			// Core.
			return (runtimeUtil.NetCore ? "dotnet-core" : ".NET");
		}

		public string GetUserAgentProductName() {
			// Product name of the User-Agent header the server clients send, by runtime.
			return (runtimeUtil.NetCore ? "TelrarioNetCoreAgent" : "JalsaTixAgent");
		}
	}
}
