namespace Lorvalor.Core;

/// <summary>
/// Refresh tokens, process-local. A process that keeps them here still logs in, it just logs in again.
/// </summary>
public sealed class MemorySecretStore : ISecretStore
{
    /// <summary>
    /// Every access locks the dictionary, so one store can be shared across threads.
    /// </summary>
    private readonly Dictionary<string, byte[]> _items = [];
    public byte[]? Load(string name) { lock (_items) return _items.GetValueOrDefault(name); }
    public void Save(string name, byte[] data) { lock (_items) _items[name] = data; }
    public void Delete(string name) { lock (_items) _items.Remove(name); }
}
