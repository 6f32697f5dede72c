namespace Lorvalor.Core;

/// <summary>Holds a small secret for ourselves across restarts - never shown to the user,
/// unlike the pairing code. Implementations must not be readable by other users.</summary>
public interface ISecretStore
{
    /// <summary>
    /// Returns null when nothing is stored under that name.
    /// </summary>
    byte[]? Load(string name);
    void Save(string name, byte[] data);
    void Delete(string name);
}
