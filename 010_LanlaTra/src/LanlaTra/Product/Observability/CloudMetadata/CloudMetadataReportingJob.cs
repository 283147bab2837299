/*
 * Runs once as a background job. It asks the retriever factory for a provider-specific retriever
 * chosen from configuration, awaits the retriever's JSON, and logs a warning when nothing comes
 * back. When no provider is configured, it returns after a debug message, before any network call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Processing;
using LanlaTra.Observability.CloudMetadata;
using NLog;

namespace LanlaTra.Product.Observability.CloudMetadata
{
    public class CloudMetadataReportingJob : OneTimeBackgroundJob
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(CloudMetadataReportingJob));

        private readonly ICloudMetadataRetrieverFactory _cloudMetadataRetrieverFactory;

        public override string Name { get; } = nameof(CloudMetadataReportingJob);

        public CloudMetadataReportingJob(ICloudMetadataRetrieverFactory cloudMetadataRetrieverFactory)
        {
            _cloudMetadataRetrieverFactory = cloudMetadataRetrieverFactory;
        }

        protected override async Task ProcessOnce(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            // The factory returns null when configuration names no supported provider.
            var retriever = _cloudMetadataRetrieverFactory.Create();
            if (retriever == null)
            {
                Logger.Debug("No supported cloud provider was configured. Cloud provider metadata will not be gathered.");
                return;
            }

            // The job's cancellation token is passed through, so stopping the job can abort the
            // HTTP request.
            var metadataJson = await retriever.GetMetadataJson(cancellationToken);

            // Covers both the null returned on failure and an empty response body.
            if (string.IsNullOrEmpty(metadataJson))
            {
                Logger.Warn("Cloud provider metadata was missing or empty, and will not be reported.");
            }
        }
    }
}
