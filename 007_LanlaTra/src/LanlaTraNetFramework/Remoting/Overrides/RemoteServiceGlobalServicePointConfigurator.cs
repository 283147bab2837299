using DalteNo.Configurations;
using Telrario.TeamServer.Clients;
using Telrario.TeamServer.Utilities;

namespace LanlaTraNetFramework.Remoting.Overrides
{
    /// <summary>
    /// Applies the service point settings in this application domain and, through the mediator,
    /// in the application domain that holds the remote HttpClients.
    /// </summary>
    public class RemoteServiceGlobalServicePointConfigurator : GlobalServicePointConfigurator
    {
        private readonly IRemoteHttpClientMediator _mediator;

        public RemoteServiceGlobalServicePointConfigurator(IConfiguration configuration,
            IServicePointManagerWrapper servicePointManager,
            ITlsConfigHelper tlsConfigHelper,
            IRemoteHttpClientMediator mediator)
            : base(configuration, servicePointManager, tlsConfigHelper)
        {
            _mediator = mediator;
        }

        protected override void ApplySettings()
        {
            base.ApplySettings();

            var remoteServicePointManager = new RemoteServicePointManagerWrapperFacade();
            ApplySettingsImpl(remoteServicePointManager);
            remoteServicePointManager.Commit(_mediator);
        }
    }
}
