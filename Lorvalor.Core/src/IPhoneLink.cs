using Lorvalor.Protocol;

namespace Lorvalor.Core;

/// <summary>The link to the phone, whichever way it was joined: directly, or through the relay.</summary>
public interface IPhoneLink
{
    /// <summary>
    /// Settable, so the code that checks the phone can mark it authenticated.
    /// </summary>
    bool IsAuthenticated { get; set; }
    string? Name { get; set; }
    string? VerifiedId { get; }

    /// <summary>Whether the phone will take H.264 instead of JPEG.</summary>
    bool WantsEncodedVideo { get; }

    /// <summary>Bytes of file data accepted but not yet sent.</summary>
    int FileBacklog { get; }

    void SendControl(Control control);
    void SendAudio(AudioPacket packet);
    /// <summary>
    /// done may be null. Until the frame is sent, its bytes count toward FileBacklog.
    /// </summary>
    void SendFile(FileFrame frame, Action? done = null);
    void Reject(Rejection reason);

    /// <summary>Drops what is queued for the phone.</summary>
    void Cancel();
}
