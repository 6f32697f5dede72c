using System.Diagnostics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Lorvalor.Core;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;
using static Vortice.MediaFoundation.MediaFactory;

namespace TalvoNor;

/// <summary>
/// An H.264 encoder that is also a Media Foundation transform.
///
/// An async MFT is driven by its own events; a synchronous one is drained after
/// every input. We get NV12 textures and hand NV12 textures on - the GPU
/// converter already did the form and colour work.
/// </summary>
internal sealed class MfH264Encoder : IDisposable
{
    private const int MftEnumFlagSyncMft = 1;
    private const int MftEnumFlagAsyncMft = 2;
    private const int MftEnumFlagHardware = 4;
    private const int MftEnumFlagSortAndFilter = 64;
    private const int OutputStreamProvidesSamples = 256;
    private const int OutputStreamCanProvideSamples = 512;
    private const int NeedMoreInput = unchecked((int)0xC00D6D72);
    private const int StreamChange = unchecked((int)0xC00D6D61);
    private const int NotAccepting = unchecked((int)0xC00D36B5);

    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly ILog _log;
    private readonly object _lock = new();
    private IMFTransform _transform;
    private IMFDXGIDeviceManager _manager;
    private IMFMediaEventGenerator _events;
    private ICodecApi _codec;
    private Thread _eventThread;
    private volatile bool _running;
    private int _needInput;
    private long _lastAccepted;

    /// <summary>Counts what the async MFT is asking for and giving back, so the log shows whether it is steady.</summary>
    private int _needEvents, _outputEvents, _outputs, _forced;

    /// <summary>
    /// Reading the stats resets the counters, so each call covers the period since the previous
    /// one.
    /// </summary>
    public string TakeStats() => _events == null
        ? $"sync, out {Interlocked.Exchange(ref _outputs, 0)}"
        : $"needInput {Interlocked.Exchange(ref _needEvents, 0)}, haveOutput {Interlocked.Exchange(ref _outputEvents, 0)}, " +
          $"out {Interlocked.Exchange(ref _outputs, 0)}, forced {Interlocked.Exchange(ref _forced, 0)}, waiting {Volatile.Read(in _needInput)}";

    private ID3D11Texture2D _staging;
    private int _width, _height;
    private bool _providesSamples;
    private int _outputSize;
    private bool _forceKey;
    private int _wantedBitrate;
    private bool _loggedRetune;

    /// <summary>The encoded bytes, and whether the MFT believes this frame is a key frame.</summary>
    public event Action<byte[], long, bool> Output;

    public bool IsHardware { get; private set; }
    public string Name { get; private set; } = "";
    public int Fps { get; private set; } = 60;
    public string RateMode { get; private set; } = "";
    private int _keyframeSeconds = 4;

    public MfH264Encoder(ID3D11Device device, ILog log)
    {
        _device = device;
        _context = device.ImmediateContext;
        _log = log;
        MFStartup(true).CheckError();
    }

    /// <summary>
    /// First the hardware encoders the GPU itself ships, then any software one
    /// Windows has, because a box with no usable hardware H.264 encoder must
    /// still agree to stream something rather than disappear. Which one we end up
    /// with is decided by which one accepts the size, and logged.
    /// </summary>
    public void Configure(int width, int height, int bitrate, int fps = 60, int keyframeSeconds = 4)
    {
        _keyframeSeconds = keyframeSeconds;
        // Reconfiguring first releases the previous transform and stops its event thread.
        Close();
        Fps = fps;
        _width = width;
        _height = height;

        foreach (var (activate, hardware) in Candidates())
        {
            try
            {
                Open(activate, hardware, bitrate);
                _log.Info($"encoder: {Name} {(IsHardware ? "hardware" : "software")} {width}x{height} {bitrate / 1000} kbps {RateMode}");
                return;
            }
            catch (Exception e)
            {
                // This logs before Close so the refusing encoder's name is still set.
                _log.Error($"encoder {Name} refused {width}x{height}", e);
                Close();
            }
        }
        throw new InvalidOperationException("no H.264 encoder accepted this size");
    }

    private static IEnumerable<(IMFActivate activate, bool hardware)> Candidates()
    {
        var output = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.H264 };
        var input = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.NV12 };
        foreach (var (filter, hardware) in new[] { (MftEnumFlagHardware | MftEnumFlagSyncMft | MftEnumFlagAsyncMft | MftEnumFlagSortAndFilter, true),
                                                   (MftEnumFlagSyncMft | MftEnumFlagSortAndFilter, false) })
        {
            IMFActivateCollection set;
            // If enumeration fails, that whole group of candidates is skipped.
            try { set = MFTEnumEx(TransformCategoryGuids.VideoEncoder, (uint)filter, input, output); }
            catch { continue; }
            // The collection is disposed when enumeration ends, including when Configure returns
            // early from its loop.
            using (set)
                foreach (var a in set) yield return (a, hardware);
        }
    }

    private static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");

    private void Open(IMFActivate activate, bool hardware, int bitrate)
    {
        Name = SafeName(activate);
        var t = activate.ActivateObject<IMFTransform>();
        _transform = t;
        IsHardware = hardware;

        var attributes = t.Attributes;
        var async = false;
        // An MFT without this attribute is treated as synchronous.
        try { async = attributes.GetUInt32(TransformAttributeKeys.TransformAsync) != 0; }
        catch { }
        if (async)
        {
            // An async MFT refuses to be used until it has been unlocked.
            attributes.Set(TransformAttributeKeys.TransformAsyncUnlock, 1u);
            _events = t.QueryInterface<IMFMediaEventGenerator>();
        }

        if (hardware)
        {
            _manager = MFCreateDXGIDeviceManager();
            _manager.ResetDevice(_device).CheckError();
            // The D3D manager goes in before any media type, so the hardware MFT is set up for GPU
            // surfaces.
            t.ProcessMessage(TMessageType.SetD3DManager, (nuint)_manager.NativePointer);
        }

        using (var output = MFCreateMediaType())
        {
            output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            output.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
            output.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)bitrate);
            output.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            MFSetAttributeSize(output, MediaTypeAttributeKeys.FrameSize, (uint)_width, (uint)_height);
            MFSetAttributeRatio(output, MediaTypeAttributeKeys.FrameRate, (uint)Fps, 1);
            MFSetAttributeRatio(output, PixelAspectRatio, 1, 1);
            // The profiles are tried in the listed order and the first one accepted wins. If all
            // are refused, the last error propagates.
            SetFirstProfile(t, output);
        }

        // NV12 because the GPU converter has already done the form and colour
        // work. Any other input type makes the MFT put a resampler and a colour
        // converter of its own back in front of what we wrote.
        using (var input = MFCreateMediaType())
        {
            input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            input.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
            input.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            MFSetAttributeSize(input, MediaTypeAttributeKeys.FrameSize, (uint)_width, (uint)_height);
            MFSetAttributeRatio(input, MediaTypeAttributeKeys.FrameRate, (uint)Fps, 1);
            MFSetAttributeRatio(input, PixelAspectRatio, 1, 1);
            // The output type is set before the input type, because Media Foundation encoders
            // expect that order.
            t.SetInputType(0, input, 0);
        }

        _codec = ICodecApi.From(t);
        // The codec API is optional: without it the encoder runs at whatever
        // defaults it booted with.
        _codec?.TrySet(CodecApi.LowLatencyMode, true);
        RateMode = "CBR";
        if (_codec is { } codec)
        {
            // eAVEncCommonRateControlMode: 4 low-delay VBR, 1 peak-constrained VBR, 0 CBR.
            if (codec.TrySet(CodecApi.RateControlMode, 4u)) RateMode = "low-delay VBR";
            else if (codec.TrySet(CodecApi.RateControlMode, 1u)) RateMode = "peak-constrained VBR";
            else codec.TrySet(CodecApi.RateControlMode, 0u);

            codec.TrySet(CodecApi.MeanBitRate, (uint)bitrate);
            // Headroom, not a ceiling the encoder tries to fill: a keyframe is worth a
            // lot of bits and an average rate has to give them somewhere to come from.
            codec.TrySet(CodecApi.MaxBitRate, (uint)(bitrate * 2));
        }

        // The GOP length is in frames, so 60 fps with 4 seconds gives 240.
        _codec?.TrySet(CodecApi.GopSize, (uint)(Fps * _keyframeSeconds));
        _codec?.TrySet(CodecApi.BPictureCount, 0u);

        var out0 = t.GetOutputStreamInfo(0);
        // When the MFT can allocate its own output samples, Drain passes none.
        _providesSamples = (out0.Flags & (OutputStreamProvidesSamples | OutputStreamCanProvideSamples)) != 0;
        // The output buffer is at least one byte per pixel, for example 1920x1080 gives 2,073,600
        // bytes, even if the MFT reports a smaller size.
        _outputSize = Math.Max(out0.Size, _width * _height);

        // Streaming is begun and the stream started before the first ProcessInput.
        t.ProcessMessage(TMessageType.NotifyBeginStreaming, 0);
        t.ProcessMessage(TMessageType.NotifyStartOfStream, 0);
        _running = true;
        // The first frame after opening is requested as a key frame.
        _forceKey = true;

        if (_events != null)
        {
            _eventThread = new Thread(EventLoop) { IsBackground = true, Name = "lorvalor encoder events" };
            _eventThread.Start();
        }
    }

    private static void SetFirstProfile(IMFTransform transform, IMFMediaType type)
    {
        Exception last = null;
        foreach (var profile in new uint[] { 100, 77, 66 })
        {
            try
            {
                type.Set(MediaTypeAttributeKeys.Mpeg2Profile, profile);
                transform.SetOutputType(0, type, 0);
                return;
            }
            catch (Exception e) { last = e; }
        }
        throw last;
    }

    public void RequestKeyframe() => _forceKey = true;

    public void SetBitrate(int bitrate) => Volatile.Write(ref _wantedBitrate, bitrate);

    private void ApplyBitrate()
    {
        // Swapping in 0 consumes the request, so several SetBitrate calls between frames collapse
        // to the last one. A value of 0 or less means nothing is pending.
        var bitrate = Interlocked.Exchange(ref _wantedBitrate, 0);
        if (bitrate <= 0 || _codec is not { } codec) return;
        // The ceiling goes in before the mean, and is tried again after it if the
        // encoder refused it the first time.
        var up = codec.TrySet(CodecApi.MaxBitRate, (uint)(bitrate * 3 / 2));
        var retuned = codec.TrySet(CodecApi.MeanBitRate, (uint)bitrate);
        if (!up) codec.TrySet(CodecApi.MaxBitRate, (uint)(bitrate * 3 / 2));
        if (_loggedRetune) return;
        _loggedRetune = true;
        _log.Info("encoder bitrate can change while running: " + (retuned ? "yes" : "no"));
    }

    /// <summary>Encode one NV12 texture. The texture stays owned by the caller.</summary>
    public bool Encode(ID3D11Texture2D nv12, long time100ns)
    {
        lock (_lock)
        {
            var t = _transform;
            if (t == null || !_running) return false;
            var now = Stopwatch.GetTimestamp();
            var forced = false;

            if (_events != null && Volatile.Read(ref _needInput) <= 0)
            {
                // The encoder has not asked for input. Only after a long enough
                // silence is a frame pushed anyway.
                if (Stopwatch.GetElapsedTime(_lastAccepted, now).TotalMilliseconds < 100) return false;
                forced = true;
            }

            ApplyBitrate();
            // _forceKey is set without the lock, and it is read and cleared here under it.
            if (_forceKey) { _forceKey = false; _codec?.TrySet(CodecApi.ForceKeyFrame, 1u); }

            using var sample = MFCreateSample();
            sample.SampleTime = time100ns;
            // The duration is in 100 ns units with integer division, so at 60 fps it is 166,666.
            sample.SampleDuration = 10_000_000L / Fps;
            using var buffer = IsHardware ? GpuBuffer(nv12) : CpuBuffer(nv12);
            sample.AddBuffer(buffer);
            try { t.ProcessInput(0, sample, 0); }
            catch (SharpGenException e) when (e.HResult == NotAccepting)
            {
                // Not a failure: the capture runs faster than the encoder. A forced
                // frame that was refused still restarts the wait.
                if (forced) _lastAccepted = now;
                return false;
            }
            _lastAccepted = now;
            if (forced) Interlocked.Increment(ref _forced);
            if (_events != null)
            {
                // _needInput counts NeedInput events not yet answered. A forced push can take it
                // from 0 to -1, and adding the one back keeps the next NeedInput from being used up
                // by that debt, without losing one the event thread counted in between.
                if (Interlocked.Decrement(ref _needInput) < 0) Interlocked.Increment(ref _needInput);
            }
            else Drain();
            return true;
        }
    }

    private IMFMediaBuffer GpuBuffer(ID3D11Texture2D nv12)
    {
        var buffer = MFCreateDXGISurfaceBuffer(typeof(ID3D11Texture2D).GUID, nv12, 0, false);
        using var buffer2D = buffer.QueryInterface<IMF2DBuffer>();
        // The sample's length is set to the surface's full contiguous size.
        buffer.CurrentLength = buffer2D.ContiguousLength;
        return buffer;
    }

    private unsafe IMFMediaBuffer CpuBuffer(ID3D11Texture2D nv12)
    {
        // The staging texture is created once from the first texture's description. Close clears
        // it, so a new size gets a new one.
        _staging ??= _device.CreateTexture2D(nv12.Description with
        {
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read,
            MiscFlags = ResourceOptionFlags.None
        });
        _context.CopyResource(_staging, nv12);

        // Tight NV12 is a full-size luma plane followed by a half-height interleaved UV plane, for
        // example 1920x1080 gives 3,110,400 bytes.
        var size = _width * _height * 3 / 2;
        var buffer = MFCreateMemoryBuffer(size);
        var map = _context.Map(_staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            buffer.Lock(out var dst, out _, out _);
            var src = (byte*)map.DataPointer;
            var dest = (byte*)dst;
            for (var y = 0; y < _height; y++)
                Buffer.MemoryCopy(src + y * map.RowPitch, dest + y * _width, _width, _width);
            // In the mapped staging texture the UV plane starts after _height rows of RowPitch.
            var srcUv = src + map.RowPitch * _height;
            var destUv = dest + _width * _height;
            for (var y = 0; y < _height / 2; y++)
                Buffer.MemoryCopy(srcUv + y * map.RowPitch, destUv + y * _width, _width, _width);
            buffer.Unlock();
            buffer.CurrentLength = size;
        }
        finally { _context.Unmap(_staging, 0); }
        return buffer;
    }

    private void EventLoop()
    {
        while (_running)
        {
            // The field is read once because Close sets it to null from another thread.
            var events = _events;
            if (events == null) return;
            IMFMediaEvent ev;
            try { ev = events.GetEvent(0); }  // blocks until one arrives
            catch (Exception) { if (_running) Thread.Sleep(5); continue; }
            using (ev)
                switch ((MediaEventTypes)ev.EventType)
                {
                    case MediaEventTypes.TransformNeedInput:
                        Interlocked.Increment(ref _needInput);
                        Interlocked.Increment(ref _needEvents);
                        break;
                    case MediaEventTypes.TransformHaveOutput:
                        Interlocked.Increment(ref _outputEvents);
                        // Draining under the lock keeps ProcessOutput from overlapping
                        // ProcessInput or Close.
                        lock (_lock) Drain();
                        break;
                }
        }
    }

    private void Drain()
    {
        var t = _transform;
        if (t == null) return;
        // One slot per call: the MFT's own sample when it provides one, otherwise
        // one of ours. Outputs are consumed here, under the encoder lock, before
        // the next one is asked for.
        while (true)
        {
            var data = new OutputDataBuffer { StreamID = 0 };
            IMFSample ours = null;
            if (!_providesSamples)
            {
                ours = MFCreateSample();
                using var buffer = MFCreateMemoryBuffer(_outputSize);
                ours.AddBuffer(buffer);
                data.Sample = ours;
            }
            var hr = t.ProcessOutput(ProcessOutputFlags.None, 1, ref data, out _);
            data.Events?.Dispose();

            // NeedMoreInput ends the drain normally.
            if (hr.Code == NeedMoreInput) { ours?.Dispose(); break; }
            if (hr.Code == StreamChange)
            {
                // The encoder wants different parameters. Take its offer.
                ours?.Dispose();
                using var offered = t.GetOutputAvailableType(0, 0);
                t.SetOutputType(0, offered, 0);
                // An async MFT announces the next output with a new HaveOutput event, while a sync
                // one is polled again at once.
                if (_events != null) break;
                continue;
            }
            // Any other failure is logged and ends this drain.
            if (hr.Failure) { ours?.Dispose(); _log.Error($"encoder ProcessOutput 0x{hr.Code:X8}", null); break; }

            var sample = data.Sample;
            try
            {
                // A null sample goes straight to another ProcessOutput, and the finally block still
                // runs first.
                if (sample == null) continue;
                using (var buffer = sample.ConvertToContiguousBuffer())
                {
                    buffer.Lock(out var p, out _, out var length);
                    var bytes = new byte[length];
                    Marshal.Copy(p, bytes, 0, length);
                    buffer.Unlock();
                    var key = false;
                    // A missing CleanPoint attribute counts as not a key frame.
                    try { key = sample.GetUInt32(SampleAttributeKeys.CleanPoint) != 0; } catch { }
                    Interlocked.Increment(ref _outputs);
                    // Handlers run on the draining thread while the encoder lock is held, so a slow
                    // handler holds up both Encode and the event loop.
                    Output?.Invoke(bytes, sample.SampleTime, key);
                }
            }
            finally { sample?.Dispose(); if (ours != null && !ReferenceEquals(ours, sample)) ours.Dispose(); }
            // Async mode takes exactly one output per HaveOutput event.
            if (_events != null) break;   // one output per event round
        }
    }

    /// <summary>The encoder's SPS/PPS, for a client that joins part-way.</summary>
    public byte[] SequenceHeader()
    {
        lock (_lock)
        {
            try
            {
                using var type = _transform?.GetOutputCurrentType(0);
                // This returns null when there is no transform or no header.
                return type?.GetBlob(MediaTypeAttributeKeys.MpegSequenceHeader);
            }
            catch { return null; }
        }
    }

    private static string SafeName(IMFActivate activate)
    {
        try { return activate.GetString(new Guid("314ffbae-5b41-4c95-9c19-4e7d586face3")); }
        catch { return "H.264 MFT"; }
    }

    private void Close()
    {
        // _running is cleared before taking the lock so the event loop and Encode stop right away.
        _running = false;
        lock (_lock)
        {
            try { _transform?.ProcessMessage(TMessageType.NotifyEndOfStream, 0); } catch { }
            try { _transform?.ProcessMessage(TMessageType.CommandFlush, 0); } catch { }
            // Shutting an async MFT down ends its event queue, so a GetEvent the event thread is
            // blocked in returns.
            if (_events != null)
                try { using var shutdown = _transform!.QueryInterface<IMFShutdown>(); shutdown.Shutdown(); } catch { }
        }
        // The join waits outside the lock, because the event thread may be blocked on it inside
        // Drain, and before anything is released, so the thread ends before its generator goes.
        _eventThread?.Join(500);
        _eventThread = null;
        lock (_lock)
        {
            _events?.Dispose();
            _events = null;
            _codec?.Dispose();
            _codec = null;
            _transform?.Dispose();
            _transform = null;
            _manager?.Dispose();
            _manager = null;
            _staging?.Dispose();
            _staging = null;
            // A new transform starts with no input requested.
            _needInput = 0;
        }
    }

    /// <summary>Each encoder's MFStartup is matched here, once its transform is closed.</summary>
    public void Dispose()
    {
        Close();
        MFShutdown();
    }
}

/// <summary>The ICodecAPI properties, by their documented id.</summary>
internal static class CodecApi
{
    public static readonly Guid LowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    public static readonly Guid RateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    public static readonly Guid MeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    public static readonly Guid MaxBitRate = new("9651eae4-39b9-4ebf-85ef-d7f444ec7465");
    public static readonly Guid GopSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    public static readonly Guid BPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    public static readonly Guid ForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
}

/// <summary>
/// ICodecAPI, by hand, for the knobs the transform otherwise leaves at its
/// defaults: rate control, mean/max bitrate, GOP size, latency, key frames.
/// </summary>
internal sealed class ICodecApi : IDisposable
{
    private static readonly Guid Iid = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");
    private nint _pointer;
    private ICodecApi(nint pointer) => _pointer = pointer;

    public static ICodecApi From(ComObject transform)
    {
        // A transform without ICodecAPI yields null, which callers handle with ?. checks.
        if (Marshal.QueryInterface(transform.NativePointer, in Iid, out var pointer) != 0) return null;
        return new ICodecApi(pointer);
    }

    public bool TrySet(Guid property, uint value) => Set(property, new Variant { Type = (ushort)VarEnum.VT_UI4, UInt = value });
    /// <summary>
    /// VARIANT true is -1 (all bits set), not 1.
    /// </summary>
    public bool TrySet(Guid property, bool value) => Set(property, new Variant { Type = (ushort)VarEnum.VT_BOOL, Bool = value ? (short)-1 : (short)0 });

    /// <summary>
    /// ICodecAPI::SetValue. It is slot 9: IUnknown's three, then IsSupported, IsModifiable,
    /// GetParameterRange, GetParameterValues, GetDefaultValue and GetValue. A refusal is false.
    /// </summary>
    private unsafe bool Set(Guid property, Variant value)
    {
        if (_pointer == 0) return false;
        var setValue = (delegate* unmanaged[Stdcall]<nint, Guid*, Variant*, int>)(*(void***)_pointer)[9];
        return setValue(_pointer, &property, &value) >= 0;
    }

    /// <summary>
    /// VARIANT on the platform ABI is 24 bytes with an eight-byte aligned union:
    /// the type, six reserved bytes, then the member at offset eight.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct Variant
    {
        [FieldOffset(0)] public ushort Type;
        [FieldOffset(8)] public uint UInt;
        [FieldOffset(8)] public short Bool;
    }

    public void Dispose()
    {
        // Zeroing the pointer makes a second Dispose do nothing.
        if (_pointer != 0) Marshal.Release(_pointer);
        _pointer = 0;
    }
}
