using Lorvalor.Protocol;

namespace Lorvalor.Core;

/// <summary>Agent side of input: which display the computer's focus should follow.</summary>
public interface IInputSink
{
    /// <summary>
    /// Sets which display the computer's focus follows from now on.
    /// </summary>
    void Attach(uint displayId);

    /// <summary>Acts on a control message from the phone.</summary>
    void Handle(Control control);

    /// <summary>Releases any button still held: the link that pressed it is gone.</summary>
    void ReleaseAll();
}
