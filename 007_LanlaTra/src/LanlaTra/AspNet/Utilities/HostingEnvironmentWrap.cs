/*
 * Exposes the static HostingEnvironment paths through an instance interface; both properties are
 * read-only in practice, because their setters throw NotSupportedException.
 */
using System;
using System.Web.Hosting;

namespace LanlaTra.AspNet.Utilities
{
	/// <summary>
	/// This wrap HostingEnvironment.
	/// </summary>
	public class HostingEnvironmentWrap : IHostingEnvironmentWrap
	{
		public string ApplicationPhysicalPath
		{
			get
			{
				return HostingEnvironment.ApplicationPhysicalPath;
			}

			set
			{
				throw new NotSupportedException();
			}
		}

		public string ApplicationVirtualPath
		{
			get
			{
				return HostingEnvironment.ApplicationVirtualPath;
			}

			set
			{
				throw new NotSupportedException();
			}
		}
	}
}
