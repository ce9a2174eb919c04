/*
 * Declares the logging contract that the upgrade code sends its progress and errors through.
 */
namespace Link5DatabaseUpgrade;

public interface ILogger
{
    void LogInfo(string message);
    void LogError(string message);
}
