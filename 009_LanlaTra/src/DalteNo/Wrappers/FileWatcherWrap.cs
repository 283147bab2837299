/*
 * Wraps one FileSystemWatcher owned by each instance. Its filter, path and enable settings, and
 * the event subscriptions, pass straight through. Handlers are attached to the inner watcher
 * itself, so removing one needs the same delegate that was added.
 */
using System;
using System.IO;

namespace DalteNo.Wrappers {
	/// <summary>
	/// Forwards the Changed, Created and Renamed events; other watcher events are not exposed.
	/// </summary>
	public class FileWatcherWrap : IFileWatcher, IFileWatcherWrap, IDisposable {
		private FileSystemWatcher _fileWatcher;
		private bool _disposed;

		public FileWatcherWrap() {
			_fileWatcher = new FileSystemWatcher();
		}
		public bool EnableRaisingEvents {
			get => _fileWatcher.EnableRaisingEvents;
			set => _fileWatcher.EnableRaisingEvents = value;
		}

		public string Filter {
			get => _fileWatcher.Filter;
			set => _fileWatcher.Filter = value;
		}

		public NotifyFilters NotifyFilter {
			get => _fileWatcher.NotifyFilter;
			set => _fileWatcher.NotifyFilter = value;
		}

		public string Path {
			get => _fileWatcher.Path;
			set => _fileWatcher.Path = value;
		}

		public event FileSystemEventHandler Changed {
			add { _fileWatcher.Changed += value; }
			remove { _fileWatcher.Changed -= value; }
		}

		public event FileSystemEventHandler Created {
			add { _fileWatcher.Created += value; }
			remove { _fileWatcher.Created -= value; }
		}

		public event RenamedEventHandler Renamed {
			add { _fileWatcher.Renamed += value; }
			remove { _fileWatcher.Renamed -= value; }
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The flag makes repeated Dispose calls do nothing. After disposal the watcher field is
		/// null, so later property or event access throws NullReferenceException.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if (_disposed) return;

			if(disposing && _fileWatcher != null) {
				_fileWatcher.Dispose();
				_fileWatcher = null;
			}

			_disposed = true;
		}
  }
}
