/*
 * Test doubles stand in for the host, capture, input and log behind the core's interfaces. Each
 * one records what it was asked in thread-safe queues or counters, so a test can assert on them
 * from its own thread. FakeStreamer also lets a test raise capture events by hand. TempFolder
 * gives each test its own directory that is removed afterwards, and Eventually polls a condition
 * until the core's background work catches up.
 */
using System.Collections.Concurrent;
using Lorvalor.Core;
using Lorvalor.Protocol;

namespace Lorvalor.Tests;

/// <summary>Stands in for the Windows host: records what the core asks of it.</summary>
internal sealed class FakePlatform : IPlatform
{
    public string ComputerName => "Test-PC";
    public string AgentVersion => "1.2.3";
    public string PlatformName => "windows";
    public bool HasPermissions { get; set; } = true;
    public ConcurrentQueue<string> Clipboard { get; } = new();
    public void WakeDisplay() { }
    public void SetClipboard(string text) => Clipboard.Enqueue(text);
}

/// <summary>Stands in for the capture: tests raise its events and read what the core set.</summary>
internal sealed class FakeStreamer : IScreenStreamer
{
    /// <summary>
    /// Two displays of different sizes, so switching display changes the reported size. The first
    /// is the fallback for a null or unknown id.
    /// </summary>
    public static readonly IReadOnlyList<DisplayInfo> Displays =
        [new DisplayInfo(1, "Ana ekran", 1920, 1080), new DisplayInfo(2, "İkinci", 1280, 1024)];

    public event Action<VideoFormat>? FormatReady;
    public event Action<VideoFrame>? FrameReady;
    public event Action<AudioPacket>? AudioReady;
    public event Action<string>? Stopped;

    public int? Bitrate { get; set; }
    public bool Throttled { get; set; }
    /// <summary>
    /// Volatile because the core writes this on its own thread while a test polls SendsAudio
    /// through Eventually.
    /// </summary>
    public volatile bool SendsAudioValue;
    public bool SendsAudio { get => SendsAudioValue; set => SendsAudioValue = value; }
    /// <summary>
    /// KeyframeRequests and Stops are plain fields rather than properties, so Interlocked can
    /// increment them and tests can read them with Volatile.Read.
    /// </summary>
    public int KeyframeRequests;
    public int Stops;
    public ConcurrentQueue<uint?> Starts { get; } = new();

    public void RequestKeyframe() => Interlocked.Increment(ref KeyframeRequests);

    public Task<StreamStart> StartAsync(int pixels, uint? display)
    {
        Starts.Enqueue(display);
        // A null display, which the first start passes, or an id not in Displays picks the first
        // display. The chosen display's size is reported as both the screen size and the video
        // size.
        var shown = Displays.FirstOrDefault(d => d.Id == display) ?? Displays[0];
        return Task.FromResult(new StreamStart(shown.Id, shown.Width, shown.Height,
            (int)shown.Width, (int)shown.Height, Displays));
    }

    public Task StopAsync()
    {
        Interlocked.Increment(ref Stops);
        return Task.CompletedTask;
    }

    /// <summary>
    /// These invoke the handlers synchronously on the caller's thread, so whatever the core does in
    /// its handler starts before Raise returns.
    /// </summary>
    public void RaiseFormat(VideoFormat format) => FormatReady?.Invoke(format);
    public void RaiseFrame(VideoFrame frame) => FrameReady?.Invoke(frame);
    public void RaiseAudio(AudioPacket packet) => AudioReady?.Invoke(packet);
}

internal sealed class FakeInput : IInputSink
{
    public ConcurrentQueue<Control> Handled { get; } = new();
    public ConcurrentQueue<uint> Attached { get; } = new();
    public int Releases;
    public void Attach(uint displayId) => Attached.Enqueue(displayId);
    public void Handle(Control control) => Handled.Enqueue(control);
    public void ReleaseAll() => Interlocked.Increment(ref Releases);
}

internal sealed class TestLog : ILog
{
    public ConcurrentQueue<string> Lines { get; } = new();
    /// <summary>Runs on the logging thread, so a test can act at the very point a line is logged.</summary>
    public Action<string>? Logged { get; set; }
    public void Info(string message) { Lines.Enqueue(message); Logged?.Invoke(message); }
    /// <summary>
    /// Errors are queued as the message plus the exception text. Unlike Info, they do not fire
    /// Logged.
    /// </summary>
    public void Error(string message, Exception? error = null) => Lines.Enqueue($"{message}: {error?.Message}");
}

/// <summary>A folder that goes away with the test.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lorvalor-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        // The delete is recursive. An IOException, such as a file still held open, leaves the
        // folder behind instead of failing the test.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

internal static class Eventually
{
    /// <summary>Waits for a condition set by the core's own threads, failing after a few seconds.</summary>
    public static async Task True(Func<bool> condition, string what, int milliseconds = 5000)
    {
        // The deadline is fixed once, so the total wait stays bounded however slow condition is. A
        // condition that is already true returns at once, with no delay.
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("never happened: " + what);
            // Polls every 10 ms, so the default 5000 ms allows roughly 500 checks before the
            // TimeoutException names what never happened.
            await Task.Delay(10);
        }
    }
}
