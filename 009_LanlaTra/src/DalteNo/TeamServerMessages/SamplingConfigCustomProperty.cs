/*
 * Groups three integer sampling settings (baseline, frequency and window), stored as given without
 * range checks and without serialization attributes.
 */
namespace DalteNo.TeamServerMessages
{
	public class SamplingConfigCustomProperty
	{
		private int _baseLine;
		private int _frequency;
		private int _window;

		public int BaseLine
		{
			get { return _baseLine; }
			set { _baseLine = value; }
		}

		public int Frequency
		{
			get { return _frequency; }
			set { _frequency = value; }
		}

		public int Window
		{
			get { return _window; }
			set { _window = value; }
		}
	}
}
