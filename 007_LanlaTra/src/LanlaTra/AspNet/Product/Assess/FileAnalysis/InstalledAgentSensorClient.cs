/*
 * Asks an external service over a named pipe for the child directories of a path. The path is sent
 * as UTF-8 bytes, and the UTF-8 JSON reply is deserialized into a ChildDirectoryList. A null or
 * empty reply, or an exception from the pipe call or deserialization, yields a list with Success
 * set to false instead of throwing.
 */
using System;
using System.Text;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.SensorsMessages;
using LanlaTra.Utilities;
using NLog;

namespace LanlaTra.AspNet.Assess.FileAnalysis
{
	public class InstalledAgentSensorClient : ISensorClient
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("InstalledAgentSensorClient");
		private readonly INamedPipeClient _namedPipeClient;

		public InstalledAgentSensorClient(INamedPipeClient namedPipeClient)
		{
			_namedPipeClient = namedPipeClient;
		}

		public ChildDirectoryList GetChildDirectories(string path)
		{
			try
			{
				Logger.Debug("Requesting child directories list from service over named pipe: TelrarioNamedPipe_637EA7BA");
				var requestParams = Encoding.UTF8.GetBytes(path);
				var responseBytes = _namedPipeClient.GetResponseBytesFromService(
					10, requestParams);
				// An empty reply is treated as failure rather than passed to the deserializer.
				return null == responseBytes || responseBytes.Length == 0
					? new ChildDirectoryList { Success = false }
					: JsonUtil.DeserializeFromBytes<ChildDirectoryList>(responseBytes, Encoding.UTF8);
			}
			catch (Exception ex)
			{
				// Only the message is logged; the exception is swallowed and control falls through
				// to the failure result below.
				Logger.Warn("Error obtaining list of child directories in " + path + " for application from service. Error: " + ex.Message);
			}
			return new ChildDirectoryList { Success = false };
		}
	}
}
