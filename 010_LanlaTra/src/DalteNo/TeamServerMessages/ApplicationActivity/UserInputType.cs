/*
 * Where a piece of user input came from, fixed at 0 to 21; cookie and parameter kinds split into
 * name and value, and HEADER_NAME at 21 sits apart from HEADER at 3.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ApplicationActivity
{
    [DataContract]
    public enum UserInputType
    {
        BODY = 0,
        COOKIE_NAME = 1,
        COOKIE_VALUE = 2,
        HEADER = 3,
        PARAMETER_NAME = 4,
        PARAMETER_VALUE = 5,
        QUERYSTRING = 6,
        URI = 7,
        URL_PARAMETER = 8,
        SOCKET = 9,
        JSON_VALUE = 10,
        JSON_ARRAYED_VALUE = 11,
        MULTIPART_CONTENT_TYPE = 12,
        MULTIPART_VALUE = 13,
        MULTIPART_FIELD_NAME = 14,
        MULTIPART_NAME = 15,
        XML_VALUE = 16,
        DWR_VALUE = 17,
        UNKNOWN = 18,
        METHOD = 19,
        REQUEST = 20,
        HEADER_NAME = 21
    }
}
