/*
 * Keeps paired phones' public keys, names, pairing and last-seen times, plus the remote access
 * setting, in one JSON file. Each mutator changes the in-memory state and then rewrites the whole
 * file through Save. The constructor's Load falls back to empty state when the file is missing or
 * unreadable. All dictionaries are keyed by phone ID, but only TrustedKeys decides trust and
 * listing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorvalor.Core;

/// <summary>One phone this computer has been paired with, for the management list.</summary>
public sealed record PairedDevice(string Id, string Name, DateTimeOffset? PairedAt, DateTimeOffset? LastSeen);

/// <summary>Phones we have paired with, by their ID.</summary>
/// <remarks>Everything lives in one file, rewritten whole through a temporary file each time
/// it changes, so a crash mid-write leaves the previous file intact.</remarks>
public sealed class TrustStore
{
    private readonly string _path;
    private State _state;

    private sealed class State
    {
        [JsonPropertyName("trustedKeys")] public Dictionary<string, string> TrustedKeys { get; set; } = new();
        [JsonPropertyName("deviceNames")] public Dictionary<string, string> DeviceNames { get; set; } = new();
        [JsonPropertyName("pairedAt")] public Dictionary<string, DateTimeOffset> PairedAt { get; set; } = new();
        [JsonPropertyName("lastSeen")] public Dictionary<string, DateTimeOffset> LastSeen { get; set; } = new();
        // "on", "standby" or "off".
        [JsonPropertyName("remoteAccess")] public string RemoteAccess { get; set; } = "on";
    }

    public TrustStore(string path)
    {
        _path = path;
        _state = Load(path);
    }

    /// <summary>
    /// Keys are held as Base64 text in the JSON; an unknown ID gives null.
    /// </summary>
    public byte[]? KeyFor(string id) => _state.TrustedKeys.TryGetValue(id, out var key) ? Convert.FromBase64String(key) : null;
    public bool IsTrusted(string id) => _state.TrustedKeys.ContainsKey(id);

    public void Trust(string id, byte[] publicKey)
    {
        _state.TrustedKeys[id] = Convert.ToBase64String(publicKey);
        // Trusting an ID again resets its pairing time to now.
        _state.PairedAt[id] = DateTimeOffset.UtcNow;
        Save();
    }

    public void Seen(string id, string name)
    {
        _state.DeviceNames[id] = name;
        _state.LastSeen[id] = DateTimeOffset.UtcNow;
        Save();
    }

    public string? NameOf(string id) => _state.DeviceNames.GetValueOrDefault(id);

    public void Forget(string id)
    {
        _state.TrustedKeys.Remove(id);
        _state.DeviceNames.Remove(id);
        _state.PairedAt.Remove(id);
        _state.LastSeen.Remove(id);
        Save();
    }

    /// <summary>
    /// Only the keys are cleared: names and times stay in the file but no longer pass IsTrusted or
    /// appear in Devices.
    /// </summary>
    public void ForgetAll()
    {
        _state.TrustedKeys.Clear();
        Save();
    }

    public string RemoteAccess
    {
        get => _state.RemoteAccess;
        set { _state.RemoteAccess = value; Save(); }
    }

    /// <summary>
    /// Lists trusted IDs only, most recently seen first; a never-seen device sorts last through
    /// MinValue, and a missing name gets a fixed label.
    /// </summary>
    public IReadOnlyList<PairedDevice> Devices =>
        _state.TrustedKeys.Keys
            .Select(id => new PairedDevice(id, _state.DeviceNames.GetValueOrDefault(id) ?? "Adı bilinmeyen telefon",
                _state.PairedAt.TryGetValue(id, out var at) ? at : null,
                _state.LastSeen.TryGetValue(id, out var seen) ? seen : null))
            .OrderByDescending(d => d.LastSeen ?? DateTimeOffset.MinValue)
            .ToList();

    private static State Load(string path)
    {
        try
        {
            // A JSON null deserializes to null, hence the fallback; parse and I/O errors are
            // swallowed below and also give empty state.
            if (File.Exists(path)) return JsonSerializer.Deserialize<State>(File.ReadAllText(path)) ?? new State();
        }
        catch (Exception) { }
        return new State();
    }

    private void Save()
    {
        // Creates the parent directory first, so the first save succeeds before the directory
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporary = _path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, _path, overwrite: true);
    }
}
