/*
 * Exposes the app domain path and virtual path, whether the integrated pipeline is used, and the
 * target framework and IIS versions.
 */
using System;

namespace LanlaTraNetFramework.Framework
{
	public interface IHttpRuntime
	{
		string AppDomainAppPath { get; }
		string AppDomainAppVirtualPath { get; }
		bool UsingIntegratedPipeline { get; }
		Version TargetFramework { get; }
		Version IISVersion { get; }
	}
}
