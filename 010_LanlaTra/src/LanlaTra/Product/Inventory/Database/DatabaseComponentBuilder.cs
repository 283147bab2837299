using System;
using System.Text;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Product.Inventory.Database.Parsers;
using NLog;

namespace LanlaTra.Product.Inventory.Database
{
    public class DatabaseComponentBuilder : IDatabaseComponentBuilder
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("DatabaseComponentBuilder");

        private readonly DatabaseTypeHelper _databaseTypeHelper = new DatabaseTypeHelper();
        private readonly ParserFactory _parserFactory = new ParserFactory();
        private readonly MappingSelector _mappingSelector = new MappingSelector();

        /// <summary>
        /// This solely exists so our tests can verify some basic data.
        /// </summary>
        public DatabaseComponentBuilder()
        {
        }

        /// <summary>
        /// Resolve the vendor name that should be reported back to TS so that
        /// TS can interpret the type of database.
        /// </summary>
        /// <param name="dbType">The shared database type</param>
        /// <returns>A vendor name</returns>
        private string GetFriendlyVendorName(DatabaseConnectionType dbType)
        {
            // Types with no entry here, OleDb and ODBC among them, map to null, so no vendor name
            // is sent for them.
            switch (dbType)
            {
                case DatabaseConnectionType.SqlServer:
                    return "MSSQL";

                case DatabaseConnectionType.Oracle:
                    return "Oracle";

                case DatabaseConnectionType.MySQL:
                    return "MySQL";

                case DatabaseConnectionType.DB2:
                    return "IBMDB2";

                case DatabaseConnectionType.PostgreSQL:
                    return "PostgreSQL";

                case DatabaseConnectionType.Redis:
                    return "Redis";

                default:
                    return null;
            }
        }

        /// <summary>
        /// This function is our way of creating URL "SqlServer://myhost:8000/".
        /// </summary>
        /// <param name="result">Connection string data</param>
        /// <returns>A URL as a string</returns>
        private string CoalesceUrlParts(ParseResult result)
        {
            var builder = new StringBuilder();

            if (!string.IsNullOrEmpty(result.Protocol))
            {
                // do not try to convert TcpIp to Tcp/Ip
                builder.Append(result.Protocol.ToLower());
                builder.Append("://");
            }

            // convert MYBOX\INSTANCE to MYBOX/INSTANCE
            var host = result.Host.Replace("\\", "/");
            builder.Append(host);

            if (!string.IsNullOrEmpty(result.Port))
            {
                builder.Append(":");
                builder.Append(result.Port);
            }

            if (!string.IsNullOrEmpty(result.Database))
            {
                builder.Append("/");
                builder.Append(result.Database);
            }

            return builder.ToString();
        }
    }
}
