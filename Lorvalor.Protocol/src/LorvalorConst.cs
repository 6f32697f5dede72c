/*
 * Constants for network discovery and connection: the advertised service type and TXT keys, the
 * port, and the current and minimum protocol versions.
 */
namespace Lorvalor.Protocol;

public static class LorvalorConst
{
    public const string ServiceType = "_lorvalor._tcp";
    public const string AgentIdKey = "id";     // TXT keys for discovery advertisements
    public const string PlatformKey = "platform";
    public const int Port = 47800;
    public const int ProtocolVersion = 2;
    public const int MinimumProtocolVersion = 2;
}
