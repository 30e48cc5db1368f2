/*
 * Log levels take implicit values from zero in declared order, so Info is the default.
 */
namespace API_NetFramework.Models
{
    public enum LogLevelType
    {
        Info,
        Warning,
        Trace,
        Debug,
        Error
    }
}
