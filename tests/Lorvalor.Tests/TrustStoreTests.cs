/*
 * Checks TrustStore's saving and listing rules. Each test uses a fresh temporary folder, and
 * building a second store over the same path shows what was actually written.
 */
using Lorvalor.Core;

namespace Lorvalor.Tests;

/// <summary>The rules of the paired-phone list that the panel and the LAN checks rely on.</summary>
public sealed class TrustStoreTests : IDisposable
{
    private readonly TempFolder _folder = new();
    /// <summary>
    /// The settings subfolder doesn't exist until a store saves or a test creates it.
    /// </summary>
    private string FilePath => Path.Combine(_folder.Path, "settings", "trust.json");

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void PairingsSurviveAReload()
    {
        var store = new TrustStore(FilePath);
        store.Trust("phone-a", [1, 2, 3]);
        store.Seen("phone-a", "Deniz'in telefonu");
        store.RemoteAccess = "standby";

        // The second store knows only what the first one wrote to the file.
        var reloaded = new TrustStore(FilePath);

        Assert.True(reloaded.IsTrusted("phone-a"));
        Assert.Equal([1, 2, 3], reloaded.KeyFor("phone-a"));
        Assert.Equal("standby", reloaded.RemoteAccess);
        var device = Assert.Single(reloaded.Devices);
        Assert.Equal(store.Devices.Single(), device);
        Assert.Equal("Deniz'in telefonu", device.Name);
    }

    [Fact]
    public void UnreadableFileStartsEmpty()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Malformed JSON leaves the store with no devices and the default "on" access instead of
        // throwing.
        File.WriteAllText(FilePath, "{ not json");

        var store = new TrustStore(FilePath);

        Assert.Empty(store.Devices);
        Assert.Equal("on", store.RemoteAccess);
    }

    [Fact]
    public void ForgetAllHidesEveryDeviceAndStaysForgotten()
    {
        var store = new TrustStore(FilePath);
        store.Trust("phone-a", [1]);
        store.Trust("phone-b", [2]);
        store.Seen("phone-b", "Tablet");

        store.ForgetAll();

        Assert.Empty(store.Devices);
        Assert.False(store.IsTrusted("phone-b"));
        Assert.Null(store.KeyFor("phone-a"));
        // A fresh store over the same file shows that the forget was saved.
        Assert.Empty(new TrustStore(FilePath).Devices);
    }

    [Fact]
    public void DevicesListTheNewestSeenFirst()
    {
        var store = new TrustStore(FilePath);
        // "never" is trusted but never seen, so it sorts last and gets the fallback name.
        store.Trust("never", [0]);
        store.Trust("old", [1]);
        store.Trust("new", [2]);
        store.Seen("old", "Eski");
        store.Seen("new", "Yeni");
        // A name seen without a pairing is remembered but never listed.
        store.Seen("stranger", "Yabancı");

        Assert.Equal(new[] { "new", "old", "never" }, store.Devices.Select(d => d.Id));
        Assert.Equal("Adı bilinmeyen telefon", store.Devices.Last().Name);

        // Seeing "old" again moves it ahead of "new", because the order follows the latest Seen
        // call.
        store.Seen("old", "Eski");
        Assert.Equal(new[] { "old", "new", "never" }, store.Devices.Select(d => d.Id));
    }
}
