using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using DalteNo.Logs;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using NLog;

namespace LanlaTra.Logs
{
	public class LogCleanupMutex : ILogCleanupMutex
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(LogCleanupMutex));

		private readonly IMutexFactory _mutexFactory;

		public string GlobalMutexName { get; init; }

		public LogCleanupMutex(IMutexFactory mutexFactory, ITelrarioDirectoryProvider telrarioDirectoryProvider)
		{
			_mutexFactory = mutexFactory;
			GlobalMutexName = GetGlobalMutexName(telrarioDirectoryProvider);
		}

		/// <summary>
		/// The name depends only on the lower-cased log directory, so every process using the same
		/// directory shares one machine-wide lock; the Global\ prefix makes it visible across
		/// sessions.
		/// </summary>
		private static string GetGlobalMutexName(ITelrarioDirectoryProvider telrarioDirectoryProvider)
		{
			// lower case the directory name because unix directory are case sensitive
			long hashValue = HashUtil.CalculateSHA1Hash(telrarioDirectoryProvider.LogDirectory.ToLowerInvariant());
			// Format hashed result to human readable
			return $@"Global\Telrario-Dotnet-LogCleanupMutex-{hashValue:X}";
		}

		private class MutexReleaser : IDisposable
		{
			private readonly IMutexWrapper _acquiredMutex;

			public MutexReleaser(IMutexWrapper acquiredMutex)
			{
				_acquiredMutex = acquiredMutex;
			}

			public void Dispose()
			{
				try
				{
					// A failed release is logged, and the handle is disposed in every case.
					Logger.Debug(() => $"Releasing the log cleanup mutex '{_acquiredMutex.Name}'");
					_acquiredMutex.ReleaseMutex();
				}
				catch (Exception e)
				{
					Logger.Error(e, $"An exception was thrown attempting to release the log cleanup mutex '{_acquiredMutex.Name}'");
				}
				finally
				{
					// There is a race condition with releasing the mutex where they could still be attempting to close it. We will ignore this
					// since it is inconsequential since the mutex is released
					try
					{
						// Errors from Dispose are ignored so that releasing the lock never throws
						// to the caller.
						_acquiredMutex.Dispose();
					}
					catch (Exception)
					{
						// Nothing to do
					}
				}
			}
		}
	}
}
