/*
 * Event payload holding the application creation settings from before and after a change; both are
 * set once in the constructor.
 */
using System;
using DalteNo.TeamServerMessages.AppCreate;

namespace Telrario.TeamServer.Interfaces
{
	public class CreationSettingsUpdatedArgs : EventArgs
	{
		public CreationSettingsUpdatedArgs(AppCreationSettings oldSettings, AppCreationSettings newSettings)
		{
			OldSettings = oldSettings;
			NewSettings = newSettings;
		}

		public AppCreationSettings OldSettings { get; }
		public AppCreationSettings NewSettings { get; }
	}
}
