namespace Lorvalor.Protocol;

/// <summary>An error while sending or receiving signaling messages.</summary>
public sealed class SignalException(string message) : Exception(message);
