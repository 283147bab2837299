using System.Diagnostics;

namespace DalteNo.Wrappers
{
	public class ProcessModuleWrap : IProcessModuleWrap
	{
		private readonly ProcessModule _module;

		public ProcessModuleWrap(ProcessModule module)
		{
			_module = module;
		}

		public string FileName => _module.FileName;

		public string ModuleName => _module.ModuleName;

		public IFileVersionInfoWrap FileVersionInfo => new FileVersionInfoWrap(_module.FileVersionInfo);
	}
}
