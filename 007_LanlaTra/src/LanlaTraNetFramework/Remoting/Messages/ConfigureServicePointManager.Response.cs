/*
 * Empty serializable reply signalling that the configuration call completed.
 */
using System;

namespace LanlaTraNetFramework.Remoting.Messages
{
    public partial class ConfigureServicePointManager
    {
        [Serializable]
        public class Response
        {
        }
    }
}
