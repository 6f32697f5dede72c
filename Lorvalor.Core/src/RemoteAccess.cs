namespace Lorvalor.Core;

/// <summary>The remote access preference for a paired phone.</summary>
public enum RemoteAccess { On, Standby, Off }
