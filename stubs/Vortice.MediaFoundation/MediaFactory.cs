// Working replacement for the Vortice.MediaFoundation package (not served here): the Media Foundation
// free functions TalvoNor's MfH264Encoder imports with `using static MediaFactory`. Written from that
// caller and the Windows SDK's mfapi.h; each wraps the mfplat.dll export and throws SharpGenException
// on a failed HRESULT, except MFStartup and MFShutdown, whose Result the caller may check.
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using static Vortice.MediaFoundation.Com;

namespace Vortice.MediaFoundation;

public static unsafe class MediaFactory
{
    private const string Mfplat = "mfplat.dll";
    // MF_VERSION: MF_SDK_VERSION 0x0002 in the high word, MF_API_VERSION 0x0070 in the low.
    private const uint Version = 0x00020070;

    /// <summary>Lite (MFSTARTUP_LITE) skips the socket library, which an encoder never needs.</summary>
    public static Result MFStartup(bool useLightVersion) => MFStartupNative(Version, useLightVersion ? 1u : 0u);

    /// <summary>Matches one MFStartup; the platform shuts down with the last.</summary>
    public static Result MFShutdown() => MFShutdownNative();

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager()
    {
        Check(MFCreateDXGIDeviceManagerNative(out var token, out var pointer));
        // ResetDevice must pass the token this call handed out.
        return new IMFDXGIDeviceManager(pointer) { ResetToken = token };
    }

    public static IMFActivateCollection MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? inputType, RegisterTypeInfo? outputType)
    {
        var input = inputType.GetValueOrDefault();
        var output = outputType.GetValueOrDefault();
        nint* array;
        uint count;
        Check(MFTEnumExNative(category, flags, inputType.HasValue ? &input : null, outputType.HasValue ? &output : null, &array, &count));
        // Each element carries a reference the wrapper now owns; the array itself is CoTaskMem.
        var items = new IMFActivate[count];
        for (var i = 0; i < count; i++) items[i] = new IMFActivate(array[i]);
        Marshal.FreeCoTaskMem((nint)array);
        return new IMFActivateCollection(items);
    }

    public static IMFMediaType MFCreateMediaType()
    {
        Check(MFCreateMediaTypeNative(out var pointer));
        return new IMFMediaType(pointer);
    }

    public static IMFSample MFCreateSample()
    {
        Check(MFCreateSampleNative(out var pointer));
        return new IMFSample(pointer);
    }

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength)
    {
        Check(MFCreateMemoryBufferNative((uint)maxLength, out var pointer));
        return new IMFMediaBuffer(pointer);
    }

    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ComObject surface, uint subresourceIndex, bool bottomUpWhenLinear)
    {
        Check(MFCreateDXGISurfaceBufferNative(riid, surface.NativePointer, subresourceIndex, bottomUpWhenLinear ? 1 : 0, out var pointer));
        return new IMFMediaBuffer(pointer);
    }

    // mfapi.h's inline helpers: two UINT32 packed into one UINT64, the first in the high half.
    public static void MFSetAttributeSize(IMFAttributes attributes, Guid key, uint width, uint height) =>
        attributes.Set(key, (ulong)width << 32 | height);

    public static void MFSetAttributeRatio(IMFAttributes attributes, Guid key, uint numerator, uint denominator) =>
        attributes.Set(key, (ulong)numerator << 32 | denominator);

    [DllImport(Mfplat, EntryPoint = "MFStartup", ExactSpelling = true)]
    private static extern int MFStartupNative(uint version, uint flags);

    [DllImport(Mfplat, EntryPoint = "MFShutdown", ExactSpelling = true)]
    private static extern int MFShutdownNative();

    [DllImport(Mfplat, EntryPoint = "MFCreateDXGIDeviceManager", ExactSpelling = true)]
    private static extern int MFCreateDXGIDeviceManagerNative(out uint resetToken, out nint manager);

    [DllImport(Mfplat, EntryPoint = "MFTEnumEx", ExactSpelling = true)]
    private static extern int MFTEnumExNative(Guid category, uint flags, RegisterTypeInfo* input, RegisterTypeInfo* output, nint** activates, uint* count);

    [DllImport(Mfplat, EntryPoint = "MFCreateMediaType", ExactSpelling = true)]
    private static extern int MFCreateMediaTypeNative(out nint type);

    [DllImport(Mfplat, EntryPoint = "MFCreateSample", ExactSpelling = true)]
    private static extern int MFCreateSampleNative(out nint sample);

    [DllImport(Mfplat, EntryPoint = "MFCreateMemoryBuffer", ExactSpelling = true)]
    private static extern int MFCreateMemoryBufferNative(uint maxLength, out nint buffer);

    [DllImport(Mfplat, EntryPoint = "MFCreateDXGISurfaceBuffer", ExactSpelling = true)]
    private static extern int MFCreateDXGISurfaceBufferNative(in Guid riid, nint surface, uint subresourceIndex, int bottomUpWhenLinear, out nint buffer);
}

/// <summary>What every wrapper shares: the vtable slot lookup and the HRESULT check.</summary>
internal static unsafe class Com
{
    /// <summary>
    /// Slot <paramref name="index"/> of the object's vtable. A released wrapper throws instead of
    /// reading address zero, because the encoder's event thread can race its Close.
    /// </summary>
    public static void* Slot(CppObject o, int index)
    {
        var pointer = o.NativePointer;
        ObjectDisposedException.ThrowIf(pointer == 0, o);
        return (*(void***)pointer)[index];
    }

    public static void Check(int hr) => new Result(hr).CheckError();
}
