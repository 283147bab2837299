namespace LanlaTra
{
	using System;
	using System.Runtime.Serialization;

	/// <inheritdoc/>
	[Serializable]
	public class TelrarioFailFastException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="TelrarioFailFastException"/> class.
		/// </summary>
		public TelrarioFailFastException()
			: base(CreateDefaultMessage())
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TelrarioFailFastException"/> class.
		/// </summary>
		/// <param name="inner">The causal exception.</param>
		public TelrarioFailFastException(Exception inner)
			: base(CreateDefaultMessage(), inner)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TelrarioFailFastException"/> class.
		/// </summary>
		/// <param name="info">A <see cref="SerializationInfo"/> object containing the serialized data.</param>
		/// <param name="context">A <see cref="StreamingContext"/> object containing contextual information about the source or destination.</param>
		protected TelrarioFailFastException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		/// <summary>
		/// Builds the message named in the setting that made startup failure fatal, so a host that
		/// stops shows which setting caused it and that the details are in the logs.
		/// </summary>
		private static string CreateDefaultMessage()
		{
			// Convert.ToString(true) yields "True", matching how the setting's value is reported.
			return string.Format("Telrario sensors failed to initialize and '{0}' was set to '{1}'. ", "agent.dotnet.terminate_on_startup_error", Convert.ToString(true)) +
				"See the logs for more information.";
		}
	}
}
