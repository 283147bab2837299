/*
 * Carries CSRF state as read-write properties over private fields, with no checks or side effects:
 * three flags, a session token and a request handler.
 */
using LanlaTra.Sensors;

namespace LanlaTra.Protect.Rules.Csrf
{
	public class CsrfContext
	{
		public bool ParametersRead
		{
			get => parametersRead;
			set { parametersRead = value; }
		}

		public bool SessionRead
		{
			get => sessionRead;
			set { sessionRead = value; }
		}

		public bool Validated
		{
			get => validated;
			set { validated = value; }
		}

		public string SessionToken
		{
			get => sessionToken;
			set { sessionToken = value; }
		}

		public ICsrfRequestHandler CsrfRequestHandler
		{
			get => requestHandler;
			set { requestHandler = value; }
		}

		/// <summary>
		/// Flags start false; the token and handler stay null until assigned.
		/// </summary>
		private bool parametersRead;

		private bool sessionRead;

		private bool validated;

		private string sessionToken;

		private ICsrfRequestHandler requestHandler;

	}
}
