/*
 * Narrows an opened configuration file down to its appSettings section.
 */
using System.Configuration;

namespace DalteNo.IO
{
    public interface IConfiguration
    {
        AppSettingsSection AppSettings { get; }
    }
}
