namespace DalteNo.TeamServerMessages
{
    using System.Runtime.Serialization;

    /// <summary>
    /// A location that indicates the type of document.
    /// </summary>
    [DataContract]
    public enum UserInputDocumentType
    {
        /// <summary>
        /// Json document.
        /// </summary>
        JSON,

        /// <summary>
        /// Xml document.
        /// </summary>
        XML,

        /// <summary>
        /// Any non-document input location.
        /// </summary>
        NORMAL
    }
}
