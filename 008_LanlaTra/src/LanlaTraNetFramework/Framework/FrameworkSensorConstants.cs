using DalteNo.Enums;
using LanlaTra.Product.Protect.ProtectDataSource.Models;
using LanlaTra.Common.Core.Utils;

namespace LanlaTraNetFramework.Framework
{
    /// <summary>
    /// Constants specific to all Lanlatra.
    /// </summary>
    public class FrameworkSensorConstants
    {
        public const string IsFillingFormCollection = "IsFillingFormCollection";
    }
}
