// Working replacement for the Vortice.MediaFoundation package (not served here): the structures,
// enumerations and GUIDs TalvoNor's MfH264Encoder names, with the values of the Windows SDK's
// mfapi.h, mfobjects.h and mftransform.h.
namespace Vortice.MediaFoundation;

/// <summary>MFT_REGISTER_TYPE_INFO.</summary>
public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

/// <summary>MFT_OUTPUT_STREAM_INFO.</summary>
public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
    public int Alignment;
}

/// <summary>MFT_OUTPUT_DATA_BUFFER, with wrappers in place of the interface pointers.</summary>
public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
    public int Status;
    public IMFCollection? Events;
}

/// <summary>MFT_MESSAGE_TYPE.</summary>
public enum TMessageType
{
    CommandFlush = 0,
    SetD3DManager = 2,
    NotifyBeginStreaming = 0x10000000,
    NotifyEndOfStream = 0x10000002,
    NotifyStartOfStream = 0x10000003,
}

/// <summary>_MFT_PROCESS_OUTPUT_FLAGS.</summary>
[Flags]
public enum ProcessOutputFlags
{
    None = 0,
}

/// <summary>MFVideoInterlaceMode.</summary>
public enum VideoInterlaceMode
{
    Progressive = 2,
}

/// <summary>MediaEventType: the transform events come after METransformUnknown (600).</summary>
public enum MediaEventTypes
{
    TransformNeedInput = 601,
    TransformHaveOutput = 602,
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

/// <summary>Subtypes: the FOURCC in the first field of the media type base GUID.</summary>
public static class VideoFormatGuids
{
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
}

public static class TransformAttributeKeys
{
    public static readonly Guid TransformAsync = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    public static readonly Guid TransformAsyncUnlock = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid MpegSequenceHeader = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");
}

public static class SampleAttributeKeys
{
    public static readonly Guid CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");
}
