namespace DalteNo.Parsing
{
    //  Parser for all database types.
    //  Data format:
    //  Syntax: "key=value".
    //  Assignment operator: "=".
    //  Separator: ";".
    //  Space before and after separator and assignment operator: "*".
    //  Example 1: "User ID = sa; Password = password; Initial Catalog = TelrarioSearch; Data Source = (local); Pooling = true; Character Set = UTF8;".
    //  Example 2: "Integrated Security = SSPI; Data Source = MSSQL1; Initial Catalog = northwind".
    //  The order of keys is irrelevant.
    //  Processing:
    //  {
    //      1. Split by ";" - there should be some info about database.
    //      2. Split by "=" - this is a key-value pair.
    //      3. Trim it :)
    //      4. Compare keys.
    //  }

    public record DatabaseComponentInfo(string Vendor,
                                        string RemoteHost,
                                        int? RemotePort,
                                        string DatabaseName,
                                        string UserName,
                                        string UrlScheme);
}
