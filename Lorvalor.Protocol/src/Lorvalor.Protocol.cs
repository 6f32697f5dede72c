/*
 * Immutable records carry protocol data: a hello with device identity and limits, a welcome with
 * screen, video and display sizes, and a directory listing of file entries, each comparing by
 * value.
 */
using System;
using System.Collections.Generic;

namespace Lorvalor.Protocol;
public sealed record HelloInfo(int Version, string DeviceId, string DeviceName, string? Pin, int MaxPixels, byte[]? PublicKey);
public sealed record DisplayInfo(uint Id, string Name, double Width, double Height);
/// <summary>
/// When omitted, ProtocolVersion defaults to 2, and AgentVersion and Platform default to null.
/// </summary>
public sealed record WelcomeInfo(string MacName, double ScreenWidth, double ScreenHeight, int VideoWidth, int VideoHeight, byte[]? AgentKey, IReadOnlyList<DisplayInfo>? Displays, uint? DisplayId, int? ProtocolVersion = 2, string? AgentVersion = null, string? Platform = null);
public sealed record FileEntry(string Name, bool IsDirectory, long Size, DateTimeOffset? Modified);
public sealed record DirectoryListing(string Path, string? Parent, IReadOnlyList<FileEntry> Entries, string? Error = null);
