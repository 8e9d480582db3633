/*
 * Declares four severity levels, ordered Debug, Information, Warning, Error.
 */
namespace Ion.Core
{
    public enum LogType
    {
        Debug,
        Information,
        Warning,
        Error
    }
}
