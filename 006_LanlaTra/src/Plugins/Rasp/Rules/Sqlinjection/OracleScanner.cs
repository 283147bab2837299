/*
 * Applies the default scanner's quoting and escape rules unchanged.
 */
namespace LanlaTra.Plugins.Rasp.Rules.Sqlinjection {
    public class OracleScanner : DefaultSQLScanner {
    }
}
