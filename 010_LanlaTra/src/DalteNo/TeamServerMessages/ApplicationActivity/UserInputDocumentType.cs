/*
 * Format of a user input document: JSON 0, XML 1, NORMAL 2.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ApplicationActivity
{
    [DataContract]
    public enum UserInputDocumentType
    {
        JSON = 0,
        XML = 1,
        NORMAL = 2
    }
}
