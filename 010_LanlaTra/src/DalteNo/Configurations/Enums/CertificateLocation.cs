/*
 * Where a certificate comes from: nowhere, a file, or a certificate store.
 */
namespace DalteNo.Configurations.Enums
{
    public enum CertificateLocation
    {
        None = 0,
        File = 1,
        Store = 2,
    }
}
