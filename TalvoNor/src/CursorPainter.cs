/*
 * Draws the desktop pointer into a captured GPU frame and can undo it. ReadShape stores the latest
 * pointer bitmap and its metadata, and the caller sets Visible and Position. Paint then clips the
 * pointer rectangle to the frame and copies that region into a backup texture and a CPU-mappable
 * staging texture. It blends each staging pixel with the shape on the CPU and copies the result
 * back. The returned action copies the backup over the patch, so it must run before the next Paint
 * overwrites the backup.
 */
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace TalvoNor;

/// <summary>
/// Paints the mouse pointer onto captured frames.
///
/// Paint saves a copy of the pixels it covers and hands back a callback that
/// puts them straight back.
/// </summary>
internal sealed class CursorPainter : IDisposable
{
    /// <summary>
    /// Pointer shape type values compared against the Type field of the shape info; Blend handles
    /// these three and leaves the desktop pixel unchanged for any other.
    /// </summary>
    private const uint Monochrome = 1;
    private const uint Color = 2;
    private const uint MaskedColor = 4;

    /// <summary>
    /// Side length of both scratch textures; a pointer larger than this is cut to its top-left Max
    /// by Max pixels.
    /// </summary>
    private const int Max = 256;

    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly ID3D11Texture2D _staging;
    private readonly ID3D11Texture2D _backup;

    private byte[] _shape = [];
    private OutduplPointerShapeInfo _info;

    public bool Visible;
    public Int2 Position;

    public CursorPainter(ID3D11Device device, ID3D11DeviceContext context)
    {
        _device = device;
        _context = context;

        // The staging texture allows CPU read and write so Paint can map it. The backup reuses
        // this description as a GPU-only texture because it is only ever copied to and from.
        var description = new Texture2DDescription
        {
            Width = Max,
            Height = Max,
            MipLevels = 1,
            ArraySize = 1,
            Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
            SampleDescription = new(1, 0),
            Usage = ResourceUsage.Staging,
            CPUAccessFlags = CpuAccessFlags.Read | CpuAccessFlags.Write
        };

        _staging = device.CreateTexture2D(description);

        description.Usage = ResourceUsage.Default;
        description.CPUAccessFlags = CpuAccessFlags.None;

        _backup = device.CreateTexture2D(description);
    }

    public void ReadShape(IDXGIOutputDuplication duplication, uint size)
    {
        // The buffer is pinned so its address stays fixed while the native call writes into it. If
        // the call fails, for example because the size is too small, the previous shape and info
        // are kept.
        var buffer = new byte[size];
        var pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);

        try
        {
            if (duplication.GetFramePointerShape(size, pinned.AddrOfPinnedObject(),
                out _, out var info).Success)
            {
                _shape = buffer;
                _info = info;
            }
        }
        finally
        {
            pinned.Free();
        }
    }

    /// <summary>
    /// Stamps the cursor onto the frame. The returned action restores whatever
    /// was underneath it.
    /// </summary>
    public Action? Paint(ID3D11Texture2D frame, int frameWidth, int frameHeight)
    {
        if (!Visible || _shape.Length == 0)
        {
            return null;
        }

        // A monochrome shape stacks its AND and XOR planes, so the visible height is half the
        // reported one.
        var height = (int)(_info.Type == Monochrome ? _info.Height / 2 : _info.Height);

        // Clip to the frame. For example, Position (-5, 10) with a 32x32 shape on a 1920x1080
        // frame gives left 0, top 10, right 27 and bottom 42, so 27x32 pixels are drawn starting
        // at shape column 5.
        var left = Math.Max(0, Position.X);
        var top = Math.Max(0, Position.Y);
        var right = Math.Min(frameWidth, Position.X + Math.Min((int)_info.Width, Max));
        var bottom = Math.Min(frameHeight, Position.Y + Math.Min(height, Max));

        // Nothing is drawn when the pointer lies wholly off the frame and the clipped area is
        // empty.
        if (right <= left || bottom <= top)
        {
            return null;
        }

        var width = right - left;
        var length = bottom - top;
        var inside = new Box(left, top, 0, right, bottom, 1);
        var patch = new Box(0, 0, 0, width, length, 1);

        // Keep the pixels being replaced, then work on a copy of them.
        _context.CopySubresourceRegion(_backup, 0, 0, 0, 0, frame, 0, inside);
        _context.CopySubresourceRegion(_staging, 0, 0, 0, 0, frame, 0, inside);

        var mapped = _context.Map(_staging, 0, MapMode.ReadWrite);

        try
        {
            unsafe
            {
                var data = (byte*)mapped.DataPointer;

                for (var y = 0; y < length; y++)
                {
                    // RowPitch is used because mapped rows can be wider than width times four
                    // bytes.
                    var row = (uint*)(data + y * (long)mapped.RowPitch);
                    // These offsets map the clipped origin back into shape coordinates; they are
                    // non-zero only when Position is negative.
                    var shapeY = y + (top - Position.Y);

                    for (var x = 0; x < width; x++)
                    {
                        var shapeX = x + (left - Position.X);
                        row[x] = Blend(row[x], shapeX, shapeY, height);
                    }
                }
            }
        }
        finally
        {
            _context.Unmap(_staging, 0);
        }

        // Only the clipped patch of staging is written back, at the same spot it was taken from.
        _context.CopySubresourceRegion(frame, 0, (uint)left, (uint)top, 0, _staging, 0, patch);

        return Restore;

        // Restore captures this call's rectangle but reads the shared backup, which holds only the
        // pixels saved by the most recent Paint.
        void Restore()
        {
            _context.CopySubresourceRegion(frame, 0, (uint)left, (uint)top, 0, _backup, 0, patch);
        }
    }

    /// <summary>
    /// Returns the final 32-bit pixel, alpha in the top byte, for shape coordinate (x, y).
    /// shapeHeight is the visible height and is used to find the XOR plane.
    /// </summary>
    private uint Blend(uint desktop, int x, int y, int shapeHeight)
    {
        var stride = (int)_info.Pitch;

        switch (_info.Type)
        {
            case Color:
            {
                var pixel = BitConverter.ToUInt32(_shape, y * stride + x * 4);
                var alpha = pixel >> 24;

                if (alpha == 0)
                {
                    return desktop;
                }

                // Partial alpha blends per channel; full alpha takes the shape pixel as it is.
                return alpha == 255 ? pixel | 0xFF000000 : Mix(desktop, pixel, alpha);
            }

            case MaskedColor:
            {
                // Alpha 0 replaces the desktop pixel, alpha 0xFF XORs it with the color.
                var pixel = BitConverter.ToUInt32(_shape, y * stride + x * 4);

                if (pixel >> 24 != 0xFF)
                {
                    return pixel | 0xFF000000;
                }

                return (desktop ^ pixel) | 0xFF000000;
            }

            case Monochrome:
            {
                // One 1-bit AND plane, then one XOR plane of the same height.
                var mask = (byte)(0x80 >> x % 8);
                // Bits are read most significant first, so x = 10 reads byte 1 of the row with
                // mask 0x20.
                var and = (_shape[y * stride + x / 8] & mask) != 0;
                var xor = (_shape[(y + shapeHeight) * stride + x / 8] & mask) != 0;

                // AND 0 with XOR 0 gives black, AND 0 with XOR 1 gives white, AND 1 with XOR 0
                // leaves the desktop unchanged, and AND 1 with XOR 1 inverts the desktop color.
                var color = and ? desktop : 0xFF000000;
                return xor ? color ^ 0x00FFFFFF : color;
            }

            default:
                return desktop;
        }
    }

    /// <summary>
    /// Blends each color channel as (src*alpha + dst*(255-alpha))/255 with integer division, so src
    /// 200, dst 100 and alpha 128 give 150, and sets the result opaque.
    /// </summary>
    private static uint Mix(uint dst, uint src, uint alpha)
    {
        uint Channel(int shift)
        {
            return ((((src >> shift) & 0xFF) * alpha + ((dst >> shift) & 0xFF) * (255 - alpha)) / 255) & 0xFF;
        }

        return 0xFF000000 | (Channel(16) << 16) | (Channel(8) << 8) | Channel(0);
    }

    public void Dispose()
    {
        _staging.Dispose();
        _backup.Dispose();
    }
}
