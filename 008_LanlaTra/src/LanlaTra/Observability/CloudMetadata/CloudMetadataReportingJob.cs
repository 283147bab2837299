using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using NLog;

namespace LanlaTra.Observability.CloudMetadata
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
            var cloudMetadataRetriever = _cloudMetadataRetrieverFactory.Create();

            if (cloudMetadataRetriever == null)
            {
                Logger.Debug("No supported cloud provider was configured. Cloud provider metadata will not be gathered.");
            }
            else
            {
                var cloudMetadata = await cloudMetadataRetriever.GetMetadataJson(cancellationToken);

                if (string.IsNullOrEmpty(cloudMetadata))
                {
                    Logger.Warn("Cloud provider metadata was missing or empty, and will not be reported.");
                }
            }
        }
    }
} 
