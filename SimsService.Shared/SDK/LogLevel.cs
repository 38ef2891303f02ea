/*
 * Severity levels, implicitly numbered 0 (Debug) to 3 (Error).
 */
namespace SimsService.Shared.SDK
{
    public enum LogLevel
    {
        Debug,
        Information,
        Warning,
        Error
    }
}
