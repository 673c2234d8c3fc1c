/*
 * Numbers the log categories Trace, Warning, Error, SQL and Info from 0 to 4.
 */
namespace SSO_AssertClient
{
    internal enum LogFile {
        Trace = 0,
        Warning = 1,
        Error = 2,
        SQL = 3,
        Info = 4
    }
}
