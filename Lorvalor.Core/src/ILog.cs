/*
 * Logging contract with two levels; an error may carry its exception.
 */
namespace Lorvalor.Core;

public interface ILog
{
    void Info(string message);
    void Error(string message, Exception? error = null);
}
