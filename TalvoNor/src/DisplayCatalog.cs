/*
 * Keeps a snapshot of the desktop-attached screens found through DXGI. Refresh walks every adapter
 * and each of its outputs and skips those not attached to the desktop. For each remaining screen
 * it records bounds, DPI scale and indices, then swaps the whole list in under the lock. All,
 * Primary and Find read whichever snapshot was last published, which is empty until Refresh first
 * runs.
 */
using Vortice.DXGI;

namespace TalvoNor;

/// <summary>
/// Enumerates the desktop's screens.
/// </summary>
internal sealed class DisplayCatalog
{
    private readonly object _lock = new();
    /// <summary>
    /// The list is replaced as a whole by Refresh and never changed in place, so a list returned by
    /// All stays as it was even after a later Refresh.
    /// </summary>
    private List<Monitor> _monitors = [];

    public IReadOnlyList<Monitor> All
    {
        get
        {
            lock (_lock)
            {
                return _monitors;
            }
        }
    }

    public Monitor? Primary()
    {
        lock (_lock)
        {
            // Falls back to the first screen when none sits at the desktop origin, and returns
            // null when the list is empty.
            return _monitors.FirstOrDefault(m => m.IsPrimary) ?? _monitors.FirstOrDefault();
        }
    }

    public Monitor? Find(uint id)
    {
        lock (_lock)
        {
            return _monitors.FirstOrDefault(m => m.Id == id);
        }
    }

    public IReadOnlyList<Monitor> Refresh()
    {
        var found = new List<Monitor>();

        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();

        for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; a++)
        {
            using (adapter)
            {
                for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
                {
                    using (output)
                    {
                        var description = output.Description;

                        if (!description.AttachedToDesktop)
                        {
                            continue;
                        }

                        var bounds = description.DesktopCoordinates;

                        // Scale is horizontal DPI over 96, so 144 DPI gives 1.5. If the DPI query
                        // fails, the screen is treated as unscaled.
                        var scale = Native.GetDpiForMonitor(description.Monitor, 0, out var dpiX, out _) == 0
                            ? dpiX / 96.0
                            : 1.0;

                        // The fallback is the screen's position in this scan, counted from 1.
                        var id = ParseId(description.DeviceName, found.Count + 1);

                        // A screen is marked primary when its top-left corner sits at the desktop
                        // origin (0, 0).
                        found.Add(new Monitor(
                            Id: id,
                            Name: FriendlyName(description.DeviceName, id),
                            Handle: description.Monitor,
                            Left: bounds.Left,
                            Top: bounds.Top,
                            PixelWidth: bounds.Right - bounds.Left,
                            PixelHeight: bounds.Bottom - bounds.Top,
                            Scale: scale,
                            IsPrimary: bounds.Left == 0 && bounds.Top == 0,
                            AdapterIndex: (int)a,
                            OutputIndex: (int)o));
                    }
                }
            }
        }

        lock (_lock)
        {
            _monitors = found;
        }

        return found;
    }

    private static uint ParseId(string deviceName, int fallback)
    {
        // Takes the run of digits at the end of the name, so a name ending in 12 gives 12. If
        // there are no trailing digits, or the value is too large for uint, TryParse fails and the
        // fallback is used.
        var digits = new string(deviceName.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());

        return uint.TryParse(digits, out var id) ? id : (uint)fallback;
    }

    private static string FriendlyName(string deviceName, uint id) => $"Ekran {id}";

    public sealed record Monitor(
        uint Id,
        string Name,
        nint Handle,
        int Left,
        int Top,
        int PixelWidth,
        int PixelHeight,
        double Scale,
        bool IsPrimary,
        int AdapterIndex,
        int OutputIndex)
    {
        /// <summary>
        /// Logical size in device-independent units, so 2880 pixels at scale 1.5 gives 1920; Info
        /// rounds these to whole numbers.
        /// </summary>
        public double Width => PixelWidth / Scale;
        public double Height => PixelHeight / Scale;

        public Lorvalor.Protocol.DisplayInfo Info =>
            new(Id, Name, Math.Round(Width), Math.Round(Height));
    }
}
