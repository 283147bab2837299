/*
 * Hands out a new file watcher wrapper on each call to Create, with no caching.
 */
namespace DalteNo.Wrappers
{
	/// <inheritdoc cref="IFileWatcherFactory" />
	public class FileWatcherFactory : IFileWatcherFactory
	{
		/// <inheritdoc cref="IFileWatcherFactory.Create"/>
		public IFileWatcherWrap Create()
		{
			return new FileWatcherWrap();
		}
	}
}
