/*
 * Host services: computer and agent identity, permission state, display wake, clipboard text.
 */
namespace Lorvalor.Core;

public interface IPlatform
{
    string ComputerName { get; }
    string AgentVersion { get; }
    string PlatformName { get; }
    bool HasPermissions { get; }
    void WakeDisplay();
    void SetClipboard(string text);
}
