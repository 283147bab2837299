/*
 * Adds the agent's request middleware at the point where the application pipeline is built. When
 * the returned action runs, it builds a host with a fixed set of registries plus a StartupContext.
 * That StartupContext is filled lazily from the application's own services: hosting environment,
 * web root and a detected virtual path. Only if the build reports success is the host's middleware
 * added, ahead of everything later steps add. On failure the error goes to an event logger and the
 * pipeline is still configured through next.
 */
using System;
using System.IO;
using Autofac;
using DalteNo;
using DalteNo.Autofac;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Registries;
using LanlaTra;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Registries;
using JalveMex.Framework;
using JalveMex.Instrumentation.DiagnosticTimings;
using JalveMex.Logs;
using JalveMex.Registries;
using JalveMex.Utilities;
using Telrario.TeamServer.Registries;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.Extensions.DependencyInjection;
using NLog;

namespace JalveMex
{
    public class TelrarioStartupFilter : IStartupFilter
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TelrarioStartupFilter));

        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
        {
            return builder =>
            {
                // Captured for the StartupContext factory below, which runs later, on resolution,
                // and reads the application's service provider through it.
                IApplicationBuilder firstBuilder = builder;

                BuildOutcome<TelrarioNetCoreHost> telrarioHostOutcome = WrappedTelrarioHostBuilder
                                                                       .InitializeOnce<TelrarioNetCoreHost>(
                                                                            resolver =>
                                                                            {
                                                                                resolver
                                                                                   .AddRegistry<CommonRegistry>()
                                                                                   .AddRegistry<ConfigurationRegistry>()
                                                                                   .AddRegistry<SensorsRegistry>()
                                                                                   .AddRegistry<SensorsNetCoreRegistry>()
                                                                                   .AddRegistry<SemanticSqlAnalysisRegistry>()
                                                                                   .AddRegistry<MessageClientRegistry>()
                                                                                   .AddRegistry<TeamServerRegistry>()
                                                                                   .AddRegistry<MediatorRegistry>()
                                                                                   .AddRegistry<AssessRegistry>()
                                                                                   .AddRegistry<ProtectRegistry>()
                                                                                   .AddRegistry<TelemetryRegistry>();
                                                                                
                                                                                // Because of SingleInstance, this factory runs on
                                                                                // the first resolution of StartupContext and its
                                                                                // result is reused, so environment lookup and
                                                                                // virtual path detection happen once per container.
                                                                                resolver.Register(_ =>
                                                                                        {
                                                                                            var environment = HostEnvironmentWrapperFactory.Create(firstBuilder.ApplicationServices.GetRequiredService<IWebHostEnvironment>());
                                                                                     
                                                                                            VirtualPathDetectionResult detectionResult = GetVirtualPath(firstBuilder);
                                                                                     
                                                                                            // WebRootPath falls back to wwwroot under the
                                                                                            // current working directory when the environment has
                                                                                            // none; run from /app, it becomes /app/wwwroot.
                                                                                            // ServerExecutablePath reuses the content root.
                                                                                            var context = new StartupContext
                                                                                            {
                                                                                                ApplicationName = environment.ApplicationName,
                                                                                                ApplicationRootPath = environment.ContentRootPath,
                                                                                                EnvironmentName = environment.EnvironmentName,
                                                                                                WebRootPath = environment.WebRootPath ?? Path.Combine(Directory.GetCurrentDirectory(), "wwwroot"),
                                                                                                ServerExecutablePath = environment.ContentRootPath,
                                                                                                VirtualRootPath = detectionResult.VirtualPath
                                                                                            };
                                                                                     
                                                                                            return context;
                                                                                        })
                                                                                   .As<StartupContext>()
                                                                                   .SingleInstance();
                                                                            },
                                                                            LogCatastrophicError);
                // When the build fails, nothing is added here, but next still runs, so the
                // application starts without the middleware.
                if (telrarioHostOutcome.Success)
                {
                    WrappedTelrarioMiddleware protectMiddleware = telrarioHostOutcome.Host.CreateTelrarioMiddleware(builder);

                    // Added before next(builder), so this middleware precedes everything later
                    // startup filters and the application's Configure register, and it sees each
                    // request first.
                    builder.Use(protectMiddleware.Invoke);
                }
                
                // Calling next is required for the rest of the pipeline configuration to run at
                // all.
                next(builder);
            };
        }

        private static VirtualPathDetectionResult GetVirtualPath(IApplicationBuilder firstBuilder)
        {
            var detector = new VirtualPathDetector();
            // Detection is given every registered startup filter and the server, if one is
            // registered; GetService yields null when there is none.
            VirtualPathDetectionResult detectionResult = detector.GetVirtualPath(firstBuilder.ApplicationServices.GetServices<IStartupFilter>(), firstBuilder.ApplicationServices.GetService<IServer>());

            // A detection error only produces a warning; the result is still returned, and its
            // VirtualPath goes into the StartupContext.
            if (detectionResult.Source == VirtualPathDetectionSource.Error)
            {
                Logger.Warn("Failed to detect a potential virtual path. Route observation reporting may be see a reduction in accuracy.");
            }
            else
            {
                // The message is passed as a lambda, so the string is only built when the logger
                // calls it.
                Logger.Debug(() => $"Detected virtual path '{detectionResult.VirtualPath}' (Source: '{detectionResult.Source}').");
            }

            return detectionResult;
        }
        
        private static void LogCatastrophicError(string errorMessage)
        {
            // Host build failures are written at Error level through a new EventLogger, not
            // through this class's NLog logger.
            new EventLogger().LogEvent(LoggingLevel.Error, errorMessage);
        }
    }
}
