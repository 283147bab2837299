using System;
using System.IO;
using System.Linq;
using DalteNo.SensorsMessages;
using ProtoBuf;
using DalteNo.Utilities;

namespace LanlaTra.Client.NamedPipe
{
    /// <summary>
    ///     Named pipe implementation of the IMessageClient interface.  It is used by Sensors running in the same 
    ///     host as the Telrario Service to allow them to send messages to the service.
    /// </summary>
    public class NamedPipeMessageClient : IMessageClient
    {
        /// <summary>
        /// The pipe name must match the one the host service listens on.
        /// </summary>
        private const string _pipeName = "TelrarioNamedPipe_A0E9CA25_Protobuf";
        private NamedPipeClient _pipeClient = new NamedPipeClient(_pipeName);

        public NamedPipeMessageClient()
        {
        }

        /// <summary>
        ///     Gets the policy and configuration for the application, and receives the apps ShouldStart attribute from
        ///     the application identification attributes sent inside app.
        /// </summary>
        public ConfigPolicyDTO GetConfigurationAndPolicyForApp(AppInfo app, bool netCore)
        {
            var shouldStartMessage = new SensorMessage(ProfilerMessageType.ShouldStart, app);
            // A missing or unreadable ShouldStart reply counts as false, so the app is reported
            // OFF and no policy is requested.
            if (!GetBooleanFromStream(_pipeClient.GetResponseBytesFromService(shouldStartMessage)))
            {
                return new ConfigPolicyDTO
                {
                    AppStatus = ApplicationStatus.OFF
                };
            }

            // Policy is only requested after a positive ShouldStart reply, and on a separate
            // connection.
            var reqCfgPolicyMessage = new SensorMessage(ProfilerMessageType.RequestConfigPolicy, app);
            var response = _pipeClient.GetResponseBytesFromService(reqCfgPolicyMessage);

            // Should never be spooled, we're synchronous
            return GetConfigPolicyFromStream(response);
        }

        /// <summary>
        ///     Tries to extract a configuration policy from the provided stream
        /// 
        ///     Of note, this should *only* deserialize the explicit ConfigPolicyDTO.  ProtoBuf.net will essentially
        ///     destroy this operation upon receiving malformed or malicious data.
        /// </summary>
        private static ConfigPolicyDTO GetConfigPolicyFromStream(byte[] response)
        {
            ConfigPolicyDTO ret;
            if (response != null)
            {
                using (var stream = new MemoryStream(response))
                {
                    ret = null;

                    try
                    {
                        // Only ConfigPolicyDTO is deserialized; a failure is logged and null is
                        // returned.
                        ret = Serializer.Deserialize<ConfigPolicyDTO>(stream);
                    }
                    catch(Exception e)
                    {
                        Logging.LogError("NamedPipeMessageClient: Error deserializing ConfigPolicyDTO - {0}", e.ToString());
                    }

                    return ret;
                }
            }
            else
            {
                Logging.LogError("NamedPipeMessageClient: Did not receive response from service for RequestConfigMessage");
                return null;
            }
        }

        /// <summary>
        ///     Reads a boolean from a stream, general use.  While primarily used for ShouldStart semantics, 
        ///     it is used directly for non-BIA code too.
        /// </summary>
        private static bool GetBooleanFromStream(byte[] response)
        {
            if (response != null)
            {
                using (var stream = new MemoryStream(response))
                {
                    try
                    {
                        // A reply that does not deserialize as a bool is logged and treated as
                        // false.
                        return Serializer.Deserialize<Boolean>(stream);
                    }
                    catch(Exception e)
                    {
                        Logging.LogError("NamedPipeMessageClient: Error deserializing bool - {0}", e);
                    }
                    return false;
                }
            }
            else
            {
                Logging.LogError("NamedPipeMessageClient: Did not receive response from service for sensor initialization message");
                return false;
            }
        }

        /// <summary>
        ///     Sends a message to the NamedPipe client.
        /// </summary>
        public void SendMessage(SensorMessage sensorMessage)
        {
            _pipeClient.SendMessage(sensorMessage);
        }

        /// <summary>
        ///     Sends the app pool status message.  Used by OutOfBandManager.
        /// </summary>
        public void SendAppPoolStatus(string appPoolName, int status)
        {
            var msg = new SensorMessage(ProfilerMessageType.AppPoolStatus, new AppPoolStatusMessageDTO
            {
                Status = status,
                AppPoolName = appPoolName
            });

            // Sent straight away on the pipe, without going through the message queue.
            SendMessage(msg);
        }

        public SensorConfigUpdateDTO GetConfigUpdate(AppInfo app, Int32 configVersion)
        {
            SensorConfigUpdateDTO ret = null;

            var message = new SensorMessage(ProfilerMessageType.RequestConfigCheckMessage, new ConfigCheckMessageDTO
            {
                ServerPath = app.ServerPath,
                AppDomainName = app.AppDomainName,
                PhysicalPath = app.PhysicalPath,
                SiteName = app.SiteName,
                VirtualPath = app.VirtualPath,
                ConfigVersion = configVersion
            });

            // A null reply or a deserialization failure both end with null being returned.
            byte[] bytes = _pipeClient.GetResponseBytesFromService(message);
            if (bytes != null)
            {
                using (var stream = new MemoryStream(bytes))
                {
                    try
                    {
                        return Serializer.Deserialize<SensorConfigUpdateDTO>(stream);
                    }
                    catch (Exception e)
                    {
                        Logging.LogError($"NamedPipeMessageClient: Error deserializing SensorConfigUpdateDTO - {e}");
                    }
                }
            }
            
            return ret;
        }
    }
}
