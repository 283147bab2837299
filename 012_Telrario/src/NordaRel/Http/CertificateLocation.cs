namespace NordaRel.Http
{
    /// <summary>
    /// The location of the system / client cert for two-way ssl handshake with teamserver
    /// </summary>
    public enum CertificateLocation
    {
        /// <summary>
        /// None (i.e., this value is not valid)
        /// </summary>
        None, 

        /// <summary>
        /// File
        /// </summary>
        File,

        /// <summary>
        /// Windows certificate store (the location and store name values are also required)
        /// </summary>
        Store
    }
}
