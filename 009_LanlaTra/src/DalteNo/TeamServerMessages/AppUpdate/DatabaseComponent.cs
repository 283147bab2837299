/*
 * Turns a database connection string into descriptive fields for an app update message. A caller
 * sets DatabaseType and ConnectionString, through the two-argument constructor or the setters, and
 * then calls Initialize. Initialize picks a connection string builder by the stored type and fills
 * Vendor, RemoteHost, Name, User and a colon-joined Url; the Unknown type is parsed by hand
 * through SetConnectionValue. The XmlSerializer ShouldSerialize pattern keeps ConnectionString and
 * DatabaseType out of the XML output, so only the derived fields are written.
 */
using System;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.OracleClient;
using System.Data.SqlClient;
using System.Xml.Serialization;
using DalteNo.Utilities;

namespace DalteNo.TeamServerMessages.AppUpdate
{
    [Serializable]
    [XmlType(AnonymousType = true)]
	public class DatabaseComponent
	{
        private string _connectionString;
		private int _databaseType;
        private string _version;
        private string _user;
        private string _name;

        public string Url { get; set; }
        public string RemoteHost { get; set; }
        public string RemotePort { get; set; }
        public string Vendor { get; set; }
        
        // this is not serialized and/or sent to TeamServer (for respect & privacy)
        public bool ShouldSerializeConnectionString()
        {
            return false;
        }

        public string ConnectionString
        {
            get
            {
                return this._connectionString;
            }
            set
            {
                this._connectionString = value;
            }
        }

		/// <summary>
		/// Returning false makes XmlSerializer leave DatabaseType out, so the raw type number stays
		/// in the process just like the connection string.
		/// </summary>
		public bool ShouldSerializeDatabaseType()
		{
			return false;
		}

		public int DatabaseType
		{
            get
            {
                return this._databaseType;
            }
            set
            {
                this._databaseType = value;
            }
		}

        public string Version
        {
            get
            {
                return this._version;
            }
            set
            {
                this._version = value;
            }
        }

        public string User
        {
            get
            {
                return this._user;
            }
            set
            {
                this._user = value;
            }
        }

        public string Name
        {
            get
            {
                return this._name;
            }
            set
            {
                this._name = value;
            }
        }

		public DatabaseComponent()
		{
		}

		/// <summary>
		/// Stores the enum as its int value and parses nothing, so the descriptive fields stay null
		/// until Initialize is called.
		/// </summary>
		public DatabaseComponent(DatabaseConnectionType dbConnectionType, string connectionString)
        {
			this.DatabaseType = (int)dbConnectionType;
			this.ConnectionString = connectionString;
        }

		/// <summary>
		/// Only the fields reached by the chosen branch are overwritten. A DatabaseType that
		/// matches no case changes nothing but RemotePort. A second call after the type changes
		/// keeps values from the first call that the new branch never sets, such as Name after an
		/// Oracle call.
		/// </summary>
		public void Initialize()
		{
			// Reset first because only the Unknown branch can set a port, and only through a
			// "Port" key.
			this.RemotePort = String.Empty;
			DatabaseConnectionType dbConnectionType = (DatabaseConnectionType)this.DatabaseType;
			switch (dbConnectionType)
			{
				case DatabaseConnectionType.DotNetSql:
				{
					SqlConnectionStringBuilder sqlCsb = new SqlConnectionStringBuilder(this.ConnectionString);
					this.Vendor = sqlCsb.ApplicationName;
					this.RemoteHost = sqlCsb.DataSource;
					this.Name = sqlCsb.InitialCatalog;
					this.User = sqlCsb.UserID;
					// With DataSource "srv", InitialCatalog "db", UserID "u" and no
					// NetworkLibrary, the Url becomes "np:srv:db:u".
					string script = (String.IsNullOrEmpty(sqlCsb.NetworkLibrary)) ? ("np") : (sqlCsb.NetworkLibrary);
					this.Url = script + ":" + this.RemoteHost + ":" + this.Name + ":" + this.User;
					break;
				}
				case DatabaseConnectionType.MsOracleClient:
				{
					OracleConnectionStringBuilder oracleCsb = new OracleConnectionStringBuilder(this.ConnectionString);
					this.Vendor = "System.Data.OracleClient";
					this.RemoteHost = oracleCsb.DataSource;
					this.User = oracleCsb.UserID;
					// This branch never sets Name, and the Url carries "??" in both the first and
					// the name slots.
					this.Url = "??:" + this.RemoteHost + ":??:" + this.User;
					break;
				}
				case DatabaseConnectionType.ODBC:
				{
					OdbcConnectionStringBuilder odbcCsb= new OdbcConnectionStringBuilder(this.ConnectionString);
					this.Vendor = (String.IsNullOrEmpty(odbcCsb.Driver)) ? ("System.Data.Odbc") : ("System.Data.Odbc(" + odbcCsb.Driver + ")");
					this.RemoteHost = odbcCsb.Dsn;
					// A DSN is used as the host; only when it is empty is a literal "Server" key
					// read from the builder.
					if (String.IsNullOrEmpty(this.RemoteHost))
					{
						object obj1 = String.Empty;
						if (odbcCsb.TryGetValue("Server", out obj1))
						{
							this.RemoteHost = (string)obj1;
						}
					}
					object obj2 = String.Empty;
					// When the key is absent, Name keeps whatever value it had before.
					if (odbcCsb.TryGetValue("Database", out obj2))
					{
						this.Name = (string)obj2;
					}
					object obj3 = String.Empty;
					if (odbcCsb.TryGetValue("Uid", out obj3))
					{
						this.User = (string)obj3;
					}
					// Unlike the Unknown branch, empty parts stay empty here, so a missing user
					// gives a Url such as "??:host:db:".
					this.Url = "??:" + this.RemoteHost + ":" + this.Name + ":" + this.User;
					break;
				}
				case DatabaseConnectionType.OleDb:
				{
					OleDbConnectionStringBuilder oleDbCsb = new OleDbConnectionStringBuilder(this.ConnectionString);
					this.Vendor = (String.IsNullOrEmpty(oleDbCsb.Provider)) ? ("System.Data.OleDb") : ("System.Data.OleDb(" + oleDbCsb.Provider + ")");
					this.RemoteHost = oleDbCsb.DataSource;
					object obj4 = String.Empty;
					if (oleDbCsb.TryGetValue("Initial Catalog", out obj4))
					{
						this.Name = (string)obj4;
					}
					object obj5 = String.Empty;
					if (oleDbCsb.TryGetValue("User ID", out obj5))
					{
						this.User = (string)obj5;
					}
					this.Url = "??:" + this.RemoteHost + ":" + this.Name + ":" + this.User;
					break;
				}
				case DatabaseConnectionType.Unknown:
				{
					this.Vendor = "Unknown";
					// Each semicolon piece is split again on the equals sign, and a piece that
					// does not yield exactly two parts is skipped.
					string[] parameters = StringSplitUtil.Split(this.ConnectionString, StringSplitUtil.SemicolonSeparator);
					for (int i = 0; i < parameters.Length; i++)
					{
						string[] keyValue = StringSplitUtil.Split(parameters[i], StringSplitUtil.EqualsSeparator);
						if (keyValue.Length == 2)
						{
							this.SetConnectionValue(keyValue[0].Trim(), keyValue[1].Trim());
						}
					}
					// Each missing part becomes "??", so "Server=h; Database=d" gives "??:h:d:??".
					this.Url = "??:" + (String.IsNullOrEmpty(this.RemoteHost) ? ("??") : (this.RemoteHost)) + ":" + (String.IsNullOrEmpty(this.Name) ? ("??") : (this.Name)) + ":" + (String.IsNullOrEmpty(this.User) ? ("??") : (this.User));
					break;
				}
			}
		}

		/// <summary>
		/// Keys match without regard to case. Two keys feed each field (Data Source or Server,
		/// Initial Catalog or Database, User ID or Uid), so the one appearing later in the string
		/// wins. Keys not listed are ignored.
		/// </summary>
		private void SetConnectionValue(string key, string value)
		{
			if (key.Equals("Data Source", StringComparison.OrdinalIgnoreCase))
			{
				this.RemoteHost = value;
			}
            else if (key.Equals("Initial Catalog", StringComparison.OrdinalIgnoreCase))
            {
                this.Name = value;
            }
            else if (key.Equals("User ID", StringComparison.OrdinalIgnoreCase))
            {
                this.User = value;
            }
            else if (key.Equals("Server", StringComparison.OrdinalIgnoreCase))
            {
                this.RemoteHost = value;
            }
            else if (key.Equals("Port", StringComparison.OrdinalIgnoreCase))
            {
                this.RemotePort = value;
            }
            else if (key.Equals("Database", StringComparison.OrdinalIgnoreCase))
			{
				this.Name = value;
			}
			else if (key.Equals("Uid", StringComparison.OrdinalIgnoreCase))
			{
				this.User = value;
			}
		}
	}
}
