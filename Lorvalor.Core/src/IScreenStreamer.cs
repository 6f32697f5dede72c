using Lorvalor.Protocol;

namespace Lorvalor.Core;

/// <summary>
/// What a capture start gives the core: the display streamed, its logical size, the size of the
/// video sent, and every display the phone may switch to.
/// </summary>
public sealed record StreamStart(uint Id, double Width, double Height, int VideoWidth, int VideoHeight,
    IReadOnlyList<DisplayInfo> All);

/// <summary>
/// The screen and sound source, given per operating system. One capture is shared by whichever
/// phone is active; its events may come on any thread.
/// </summary>
public interface IScreenStreamer
{
    event Action<VideoFormat>? FormatReady;
    event Action<VideoFrame>? FrameReady;
    event Action<AudioPacket>? AudioReady;
    event Action<string>? Stopped;

    /// <summary>Null lets the encoder choose for the size.</summary>
    int? Bitrate { get; set; }
    /// <summary>While set, new pictures are skipped: the link is backed up.</summary>
    bool Throttled { get; set; }
    bool SendsAudio { get; set; }

    void RequestKeyframe();

    /// <summary>
    /// Starts capture of the display (null: the primary), its longer side at most pixels; a
    /// capture already running is kept and sends its parameters and a keyframe again.
    /// </summary>
    Task<StreamStart> StartAsync(int pixels, uint? display);
    Task StopAsync();
}
