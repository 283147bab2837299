using System;
using System.Collections.Generic;
using Autofac.Core;
using Telrario.TeamServer.Clients;
using Telrario.TeamServer.Clients.TeamServer;
using Telrario.TeamServer.Factories;
using Telrario.TeamServer.Http;
using Telrario.TeamServer.Logs;
using Telrario.TeamServer.Registries;
using Telrario.TeamServer.Requests;
using Telrario.TeamServer.ResponseProcessor;
using Telrario.TeamServer.RestEase;
using Telrario.TeamServer.Services;
using Telrario.TeamServer.Services.Commands;
using Telrario.TeamServer.Utilities;
using MediatR;
using RestEase;
using IPausableTeamServerClient = Telrario.TeamServer.IPausableTeamServerClient;
using Telrario.TeamServer4;

namespace Telrario.TeamServer
{
    /// <summary>
    /// Every module, service, handler, implementation class, that has a type that inherits an interface
    /// that all classes with a type in the collection inherit.
    /// </summary>
    public static class TypeDiscoveryContainer
    {
        /// <summary>
        /// This data structure has the default interface to default implementation relationship
        /// so when registering the dependencies we know what implementation to register for
        /// the interface.
        ///
        /// This only works for interfaces that have a single implementation and as such can be
        /// registered the entire time we run. In the case where we have a client agent implementation
        /// of ITeamServerCommunication
        /// <see cref="ServiceImplementations"/>. This contains all the types that can match and we use
        /// each type to determine at registration time what implementation to return.
        /// </summary>
        public static IReadOnlyDictionary<Type, Type> DefaultServiceImplementations { get; } =
            new Dictionary<Type, Type>
            {
                [typeof(IGlobalServicePointConfigurator)] = typeof(GlobalServicePointConfigurator),
                [typeof(ITeamServerClientFactory)] = typeof(TeamServerClientFactory),
                [typeof(IClientCertificateFactory)] = typeof(ClientCertificateFactory),
                [typeof(IHttpClientHandlerProxyFactory)] = typeof(HttpClientHandlerProxyFactory),
                [typeof(IHttpHandlerFactory)] = typeof(HttpHandlerFactory),
                [typeof(ITeamServerHttpClientFactory)] = typeof(TeamServerHttpClientFactory),
                [typeof(ITeamServerHttpClientWrap)] = typeof(TeamServerHttpClientWrap),
                [typeof(IClientLogger)] = typeof(ClientLogger),
                [typeof(ITeamServerConnectionStatus)] = typeof(TeamServerConnectionStatus),
                [typeof(IPausableTeamServerClientNotifier)] = typeof(PausableTeamServerClientNotifier),
                [typeof(IReportingClient)] = typeof(ReportingClient),
                [typeof(IAppCreateResponseProcessor)] = typeof(AppCreateResponseProcessor),
                [typeof(ITeamServerCommandResult)] = typeof(TeamServerCommandResult),
                [typeof(ITeamServerClientCache)] = typeof(TeamServerClientCache),
                [typeof(ITeamServerCompressionConfigurator)] = typeof(TeamServerCompressionConfigurator),
                [typeof(ITeamServerService)] = typeof(TeamServerService),
                [typeof(ITeamServerCommunication)] = typeof(TeamServerCommunication),
                [typeof(IServicePointManagerWrapper)] = typeof(ServicePointManagerWrapper),
                [typeof(ITeamServerArchiveResponseHelper)] = typeof(TeamServerArchiveResponseHelper),
                [typeof(ITlsConfigHelper)] = typeof(TlsConfigHelper),
            };

        /// <summary>
        /// This data structure contains a directed acyclic graph relationship between
        /// interfaces and classes that implement an Interface.
        ///
        /// Interesting edge cases:
        /// <see cref="ITeamServerCommunication"/>, the now client with an old agent communication layer has multiple
        /// classes that can match this interface.
        /// <see cref="IPausableTeamServerClient"/>, it can cast over multiple types, but we need to ensure that
        /// only a single instance is registered, otherwise the same object in a container will wait on pausing, then
        /// unpausing twice.
        /// </summary>
        public static IReadOnlyDictionary<Type, IReadOnlyCollection<Type>> ServiceImplementations { get; } =
            new Dictionary<Type, IReadOnlyCollection<Type>>
            {
                [typeof(IGlobalServicePointConfigurator)] = new HashSet<Type>
                {
                    typeof(GlobalServicePointConfigurator),
                },
                [typeof(ITeamServerClientFactory)] = new HashSet<Type>
                {
                    typeof(TeamServerClientFactory),
                },
                [typeof(IClientCertificateFactory)] = new HashSet<Type>
                {
                    typeof(ClientCertificateFactory),
                },
                [typeof(IHttpClientHandlerProxyFactory)] = new HashSet<Type>
                {
                    typeof(HttpClientHandlerProxyFactory),
                },
                [typeof(IHttpHandlerFactory)] = new HashSet<Type>
                {
                    typeof(HttpHandlerFactory),
                },
                [typeof(ITeamServerHttpClientFactory)] = new HashSet<Type>
                {
                    typeof(TeamServerHttpClientFactory),
                },
                [typeof(ITeamServerCommunication)] = new HashSet<Type>
                {
                    typeof(FakeTeamServerClient),
                    typeof(TeamServerCommunication),
                },
                [typeof(ITeamServerHttpClientWrap)] = new HashSet<Type>
                {
                    typeof(TeamServerHttpClientWrap),
                },
                [typeof(IClientLogger)] = new HashSet<Type>
                {
                    typeof(ClientLogger),
                },
                [typeof(ITeamServerConnectionStatus)] = new HashSet<Type>
                {
                    typeof(TeamServerConnectionStatus),
                },
                [typeof(IPausableTeamServerClientNotifier)] = new HashSet<Type>
                {
                    typeof(PausableTeamServerClientNotifier),
                },
                [typeof(IModule)] = new HashSet<Type>
                {
                    typeof(MediatorRegistry),
                    typeof(TeamServerRegistry),
                },
                [typeof(IReportingClient)] = new HashSet<Type>
                {
                    typeof(ReportingClient),
                },
                [typeof(IPausableTeamServerClient)] = new HashSet<Type>
                {
                    typeof(ReportingClient), typeof(TeamServerService),
                },
                [typeof(ITeamServerRequest)] = new HashSet<Type>
                {
                    typeof(AppActivityRequest),
                    typeof(AppCreateRequest),
                    typeof(AppUpdateRequest),
                    typeof(DownloadAgentRequest),
                    typeof(PossibleSecurityControlRequest),
                    typeof(PreflightRequest),
                    typeof(ServerActivityRequest),
                    typeof(ServerRequest),
                    typeof(ServerUpdateRequest),
                    typeof(TraceRequest),
                    typeof(VersionRequest),
                },
                [typeof(IAppCreateResponseProcessor)] = new HashSet<Type>
                {
                    typeof(AppCreateResponseProcessor),
                },
                [typeof(IResponseDeserializer)] = new HashSet<Type>
                {
                    typeof(TeamServerResponseDeserializer),
                },
                [typeof(IRequestHandler<Services.Commands.SendApplicationInventory.Command, ITeamServerCommandResult>)] = new HashSet<Type>
                {
                    typeof(Services.Commands.SendApplicationInventory.Handler),
                },
                [typeof(IRequestHandler<Services.Commands.SendEffectiveConfig.Command, ITeamServerCommandResult>)] = new HashSet<Type>
                {
                    typeof(Services.Commands.SendEffectiveConfig.Handler),
                },
                [typeof(IRequestHandler<Services.Commands.SendHeartbeat.Command, ITeamServerCommandResult>)] = new HashSet<Type>
                {
                    typeof(Services.Commands.SendHeartbeat.Handler),
                },
                [typeof(IRequestHandler<Services.Commands.SendObservedLibraryUsageReport.Command, ITeamServerCommandResult>)]
                = new HashSet<Type>
                {
                    typeof(Services.Commands.SendObservedLibraryUsageReport.Handler),
                },
                [typeof(IRequestHandler<Services.Commands.SendObservedRoute.Command, ITeamServerCommandResult>)] = new HashSet<Type>
                {
                    typeof(Services.Commands.SendObservedRoute.Handler),
                },
                [typeof(ITeamServerCommandResult)] = new HashSet<Type>
                {
                    typeof(TeamServerCommandResult),
                },
                [typeof(ITeamServerService)] = new HashSet<Type>
                {
                    typeof(FakeTeamServerService),
                    typeof(TeamServerService),
                },
                [typeof(ITeamServerClientCache)] = new HashSet<Type>
                {
                    typeof(TeamServerClientCache),
                },
                [typeof(ITeamServerCompressionConfigurator)] = new HashSet<Type>
                {
                    typeof(TeamServerCompressionConfigurator),
                },
                [typeof(IServicePointManagerWrapper)] = new HashSet<Type>
                {
                    typeof(ServicePointManagerWrapper),
                },
                [typeof(ITeamServerArchiveResponseHelper)] = new HashSet<Type>
                {
                    typeof(TeamServerArchiveResponseHelper),
                },
                [typeof(ITlsConfigHelper)] = new HashSet<Type>
                {
                    typeof(TlsConfigHelper),
                },
            };
    }
}
