// Working replacement for the Vortice.MediaFoundation package (not served here): the Media Foundation
// COM interfaces TalvoNor's MfH264Encoder calls, each a SharpGen ComObject that owns one reference.
// Slots follow the documented vtable order in mfobjects.h and mftransform.h: IUnknown takes 0-2, so
// an interface's own methods start at 3, and at 33 for those derived from IMFAttributes (30 methods).
// Only the members the encoder calls; a failed HRESULT throws SharpGenException unless a Result is
// returned for the caller to read.
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using static Vortice.MediaFoundation.Com;

namespace Vortice.MediaFoundation;

[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
public unsafe class IMFAttributes(nint nativePointer) : ComObject(nativePointer)
{
    public uint GetUInt32(Guid key)
    {
        uint value;
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, uint*, int>)Slot(this, 7))(NativePointer, &key, &value));
        return value;
    }

    /// <summary>GetAllocatedString: the text comes back in CoTaskMem, which is ours to free.</summary>
    public string GetString(Guid key)
    {
        char* text;
        uint length;
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, char**, uint*, int>)Slot(this, 13))(NativePointer, &key, &text, &length));
        try { return new string(text, 0, (int)length); }
        finally { Marshal.FreeCoTaskMem((nint)text); }
    }

    /// <summary>GetAllocatedBlob: like GetString, the copy is ours to free.</summary>
    public byte[] GetBlob(Guid key)
    {
        byte* data;
        uint size;
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, byte**, uint*, int>)Slot(this, 16))(NativePointer, &key, &data, &size));
        try { return new ReadOnlySpan<byte>(data, (int)size).ToArray(); }
        finally { Marshal.FreeCoTaskMem((nint)data); }
    }

    public void Set(Guid key, uint value) =>
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)Slot(this, 21))(NativePointer, &key, value));

    /// <summary>SetUINT64, for MFSetAttributeSize and MFSetAttributeRatio.</summary>
    internal void Set(Guid key, ulong value) =>
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, ulong, int>)Slot(this, 22))(NativePointer, &key, value));

    public void Set(Guid key, Guid value) =>
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Slot(this, 24))(NativePointer, &key, &value));
}

[Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
public class IMFMediaType(nint nativePointer) : IMFAttributes(nativePointer);

[Guid("7fee9e9a-4a89-47a6-899c-b6a53a70fb67")]
public unsafe class IMFActivate(nint nativePointer) : IMFAttributes(nativePointer)
{
    /// <summary>Creates the object behind the activation, asked for as <typeparamref name="T"/>'s interface.</summary>
    public T ActivateObject<T>() where T : ComObject
    {
        var iid = typeof(T).GUID;
        nint pointer;
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Slot(this, 33))(NativePointer, &iid, &pointer));
        return MarshallingHelpers.FromPointer<T>(pointer)!;
    }
}

[Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
public unsafe class IMFSample(nint nativePointer) : IMFAttributes(nativePointer)
{
    /// <summary>In 100 ns units.</summary>
    public long SampleTime
    {
        get { long value; Check(((delegate* unmanaged[Stdcall]<nint, long*, int>)Slot(this, 35))(NativePointer, &value)); return value; }
        set => Check(((delegate* unmanaged[Stdcall]<nint, long, int>)Slot(this, 36))(NativePointer, value));
    }

    public long SampleDuration
    {
        get { long value; Check(((delegate* unmanaged[Stdcall]<nint, long*, int>)Slot(this, 37))(NativePointer, &value)); return value; }
        set => Check(((delegate* unmanaged[Stdcall]<nint, long, int>)Slot(this, 38))(NativePointer, value));
    }

    public IMFMediaBuffer ConvertToContiguousBuffer()
    {
        nint pointer;
        Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)Slot(this, 41))(NativePointer, &pointer));
        return new IMFMediaBuffer(pointer);
    }

    /// <summary>The sample takes its own reference; the caller's wrapper stays the caller's to dispose.</summary>
    public void AddBuffer(IMFMediaBuffer buffer) =>
        Check(((delegate* unmanaged[Stdcall]<nint, nint, int>)Slot(this, 42))(NativePointer, buffer.NativePointer));
}

[Guid("df598932-f10c-4e39-bba2-c308f101daa3")]
public unsafe class IMFMediaEvent(nint nativePointer) : IMFAttributes(nativePointer)
{
    public MediaEventTypes EventType
    {
        get { uint value; Check(((delegate* unmanaged[Stdcall]<nint, uint*, int>)Slot(this, 33))(NativePointer, &value)); return (MediaEventTypes)value; }
    }
}

[Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
public unsafe class IMFMediaBuffer(nint nativePointer) : ComObject(nativePointer)
{
    public void Lock(out nint buffer, out int maxLength, out int currentLength)
    {
        byte* data;
        uint max, current;
        Check(((delegate* unmanaged[Stdcall]<nint, byte**, uint*, uint*, int>)Slot(this, 3))(NativePointer, &data, &max, &current));
        buffer = (nint)data;
        maxLength = (int)max;
        currentLength = (int)current;
    }

    public void Unlock() => Check(((delegate* unmanaged[Stdcall]<nint, int>)Slot(this, 4))(NativePointer));

    public int CurrentLength
    {
        get { uint value; Check(((delegate* unmanaged[Stdcall]<nint, uint*, int>)Slot(this, 5))(NativePointer, &value)); return (int)value; }
        set => Check(((delegate* unmanaged[Stdcall]<nint, uint, int>)Slot(this, 6))(NativePointer, (uint)value));
    }
}

[Guid("7dc9d5f9-9ed9-44ec-9bbf-0600bb589fbb")]
public unsafe class IMF2DBuffer(nint nativePointer) : ComObject(nativePointer)
{
    public int ContiguousLength
    {
        get { uint value; Check(((delegate* unmanaged[Stdcall]<nint, uint*, int>)Slot(this, 7))(NativePointer, &value)); return (int)value; }
    }
}

[Guid("eb533d5d-2db6-40f8-97a9-494692014f07")]
public unsafe class IMFDXGIDeviceManager(nint nativePointer) : ComObject(nativePointer)
{
    /// <summary>The token MFCreateDXGIDeviceManager handed out with this manager.</summary>
    internal uint ResetToken { get; init; }

    public Result ResetDevice(ComObject device) =>
        ((delegate* unmanaged[Stdcall]<nint, nint, uint, int>)Slot(this, 7))(NativePointer, device.NativePointer, ResetToken);
}

[Guid("2cd0bd52-bcd5-4b89-b62c-eadc0c031e7d")]
public unsafe class IMFMediaEventGenerator(nint nativePointer) : ComObject(nativePointer)
{
    /// <summary>Flags 0 blocks until the next event.</summary>
    public IMFMediaEvent GetEvent(int flags)
    {
        nint pointer;
        Check(((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Slot(this, 3))(NativePointer, (uint)flags, &pointer));
        return new IMFMediaEvent(pointer);
    }
}

/// <summary>What an async MFT must expose: Shutdown ends its event queue, so a blocked GetEvent returns.</summary>
[Guid("97ec2ea4-0e42-4937-97ac-9d6d328824e1")]
public unsafe class IMFShutdown(nint nativePointer) : ComObject(nativePointer)
{
    public void Shutdown() => Check(((delegate* unmanaged[Stdcall]<nint, int>)Slot(this, 3))(NativePointer));
}

/// <summary>Only held and released: ProcessOutput may hand back events the encoder drops.</summary>
[Guid("5bc8a76b-869a-46a3-9b03-fa218a66aebe")]
public class IMFCollection(nint nativePointer) : ComObject(nativePointer);

[Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
public unsafe class IMFTransform(nint nativePointer) : ComObject(nativePointer)
{
    public OutputStreamInfo GetOutputStreamInfo(int outputStreamId)
    {
        OutputStreamInfo info;
        Check(((delegate* unmanaged[Stdcall]<nint, uint, OutputStreamInfo*, int>)Slot(this, 7))(NativePointer, (uint)outputStreamId, &info));
        return info;
    }

    public IMFAttributes Attributes
    {
        get { nint pointer; Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)Slot(this, 8))(NativePointer, &pointer)); return new IMFAttributes(pointer); }
    }

    public IMFMediaType GetOutputAvailableType(int outputStreamId, int typeIndex)
    {
        nint pointer;
        Check(((delegate* unmanaged[Stdcall]<nint, uint, uint, nint*, int>)Slot(this, 14))(NativePointer, (uint)outputStreamId, (uint)typeIndex, &pointer));
        return new IMFMediaType(pointer);
    }

    public void SetInputType(int inputStreamId, IMFMediaType? type, int flags) =>
        Check(((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)Slot(this, 15))(NativePointer, (uint)inputStreamId, type?.NativePointer ?? 0, (uint)flags));

    public void SetOutputType(int outputStreamId, IMFMediaType? type, int flags) =>
        Check(((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)Slot(this, 16))(NativePointer, (uint)outputStreamId, type?.NativePointer ?? 0, (uint)flags));

    public IMFMediaType GetOutputCurrentType(int outputStreamId)
    {
        nint pointer;
        Check(((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Slot(this, 18))(NativePointer, (uint)outputStreamId, &pointer));
        return new IMFMediaType(pointer);
    }

    public void ProcessMessage(TMessageType message, nuint param) =>
        Check(((delegate* unmanaged[Stdcall]<nint, TMessageType, nuint, int>)Slot(this, 23))(NativePointer, message, param));

    public void ProcessInput(int inputStreamId, IMFSample sample, int flags) =>
        Check(((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)Slot(this, 24))(NativePointer, (uint)inputStreamId, sample.NativePointer, (uint)flags));

    /// <summary>
    /// <paramref name="outputSamples"/> is the first of <paramref name="outputBufferCount"/> buffers, as
    /// in the C API. NeedMoreInput and StreamChange are answers, not faults, so the HRESULT is returned.
    /// </summary>
    public Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount, ref OutputDataBuffer outputSamples, out int status)
    {
        var native = stackalloc NativeOutputDataBuffer[outputBufferCount];
        for (var i = 0; i < outputBufferCount; i++)
        {
            ref var data = ref Unsafe.Add(ref outputSamples, i);
            // The MFT fills Status and Events; they go in empty, as the documentation asks.
            native[i] = new NativeOutputDataBuffer { StreamID = (uint)data.StreamID, Sample = data.Sample?.NativePointer ?? 0, Status = 0, Events = 0 };
        }
        uint result;
        var hr = ((delegate* unmanaged[Stdcall]<nint, ProcessOutputFlags, uint, NativeOutputDataBuffer*, uint*, int>)Slot(this, 25))(NativePointer, flags, (uint)outputBufferCount, native, &result);
        for (var i = 0; i < outputBufferCount; i++)
        {
            ref var data = ref Unsafe.Add(ref outputSamples, i);
            // A sample the MFT allocated comes with a reference for us; one the caller gave keeps its wrapper.
            if (native[i].Sample != (data.Sample?.NativePointer ?? 0))
                data.Sample = native[i].Sample == 0 ? null : new IMFSample(native[i].Sample);
            data.Status = (int)native[i].Status;
            data.Events = native[i].Events == 0 ? null : new IMFCollection(native[i].Events);
        }
        status = (int)result;
        return hr;
    }

    /// <summary>MFT_OUTPUT_DATA_BUFFER as the MFT sees it.</summary>
    private struct NativeOutputDataBuffer
    {
        public uint StreamID;
        public nint Sample;
        public uint Status;
        public nint Events;
    }
}

/// <summary>MFTEnumEx's activation objects; disposing releases them all.</summary>
public sealed class IMFActivateCollection(IMFActivate[] items) : IEnumerable<IMFActivate>, IDisposable
{
    public IEnumerator<IMFActivate> GetEnumerator() => ((IEnumerable<IMFActivate>)items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
        foreach (var item in items) item.Dispose();
    }
}
