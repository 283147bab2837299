using DalteNo.TeamServer;
using DalteNo.TeamServerMessages.Details;
using System;
using System.Threading.Tasks;

namespace Telrario.TeamServer4.Requests
{
    /// <summary>
    /// This is the base class for all TeamServer web service requests
    /// </summary>
    public abstract class TeamServerBaseRequest: ITeamServerRequest
    {
        #region Enums

        /// <summary>
        /// The possible http request methods
        /// </summary>
        public enum HttpRequestMethod
        {
            /// <summary>
            /// POST request method
            /// </summary>
            Post,

            /// <summary>
            /// GET request method
            /// </summary>
            Get,

            /// <summary>
            /// PUT request method
            /// </summary>
            Put,

            /// <summary>
            /// DELETE request method
            /// </summary>
            Delete,

            /// <summary>
            /// HEAD request method
            /// </summary>
            Head,

            /// <summary>
            /// OPTIONS request method
            /// </summary>
            Options,

            /// <summary>
            /// TRACE request method
            /// </summary>
            Trace
        }

        #endregion

        /// <summary>
        /// Plain backing fields; the setters do no validation, so null is accepted for any of them.
        /// </summary>
        private IRequestApplicationInfo _application;
        private IRequestServerInfo _server;
        private string _fate;

        #region Properties

        /// <summary>
        /// Gets the servlet path
        /// </summary>
        public abstract string ServicePath { get; }

        /// <summary>
        /// Gets the http request type
        /// </summary>
        public virtual HttpRequestMethod HttpVerb
        {
            get
            {
                // PUT is the default verb; subclasses that need another method, such as
                // VersionRequest with GET, override this.
                return HttpRequestMethod.Put;
            }
        }

        /// <summary>
        /// Gets the Media type of the entity-body sent to the recipient.
        /// </summary>
        public virtual string ContentType
        {
            get
            {
                // Default media type for subclasses that do not override it.
                return "text/xml";
            }
        }

        /// <summary>
        /// Gets or sets the application to encode in this request
        /// </summary>
        public IRequestApplicationInfo Application
        {
            get
            {
                return _application;
            }

            set
            {
                _application = value;
            }
        }

        /// <summary>
        /// Gets or sets the server that makes this request
        /// </summary>
        public IRequestServerInfo Server
        {
            get
            {
                return _server;
            }

            set
            {
                _server = value;
            }
        }

        /// <summary>
        /// Gets or sets what outcome occurred after a request
        /// </summary>
        public virtual string Fate
        {
            get
            {
                return _fate;
            }

            set
            {
                _fate = value;
            }
        }

        /// <summary>
        /// Gets whether these requests require a preflight request to be sent prior
        /// </summary>
        public abstract bool RequiresPreflight { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Instantiates an new instance of the <see cref="TeamServerBaseRequest"/> class
        /// </summary>
        protected TeamServerBaseRequest(IRequestServerInfo server, IRequestApplicationInfo application)
        {
            // Either argument may be null; VersionRequest passes null for both and
            // ServerUpdateRequest passes null for the application.
            Server = server;
            Application = application;
        }
        #endregion

        #region Implementation

        /// <inheritdoc />
        public virtual long GetDataHash()
        {
            // Subclasses that report a data hash must override this; calling the base version
            // always throws.
            throw new NotImplementedException();
        }

        /// <inheritdoc />
        public abstract TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response);

        /// <inheritdoc />
        public virtual byte[] GetRequestBody()
        {
            // A null body is the default, meaning the base class supplies no payload of its own.
            return null;
        }

        /// <inheritdoc />
        public abstract Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response);

        /// <inheritdoc />
        public virtual PreflightMessageDTM GetPreflightObject(int key)
        {
            // Throws unless overridden, so any request with RequiresPreflight true needs its own
            // override; TraceRequest provides one.
            throw new NotImplementedException();
        }

        #endregion
    }
}
