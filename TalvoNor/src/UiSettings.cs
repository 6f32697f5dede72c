using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace TalvoNor;

/// <summary>
/// The panel's own settings, kept apart from the agent's state so losing them never touches
/// pairing. A small JSON file beside the rest.
/// </summary>
internal sealed class UiSettings
{
	private static string FilePath => Path.Combine(AppPaths.Root, "ui.json");

	public bool KeepAwake { get; set; }

	/// <summary>Remote-access history lines, newest first.</summary>
	public List<string> RemoteEvents { get; set; } = [];

	/// <summary>A missing or unreadable file gives the defaults; these settings are not worth a failed start.</summary>
	public static UiSettings Load()
	{
		try { return JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(FilePath)) ?? new(); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
	}

	/// <summary>Called from the panel's handlers, so a locked or read-only file only loses the change.</summary>
	public void Save()
	{
		try
		{
			Directory.CreateDirectory(AppPaths.Root);
			File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
	}
}
