namespace Lorvalor.Core;

/// <summary>
/// States are sealed nested records, so equal fields mean equal states.
/// </summary>
public abstract record AgentStatus
{
    public sealed record Starting : AgentStatus;
    public sealed record Waiting(int Port) : AgentStatus;
    public sealed record Connected(
        string Device,
        bool Internet
    ) : AgentStatus;
    public sealed record Failed(string Message) : AgentStatus;
}
