using System;
using System.IO;

namespace TalvoNor;

/// <summary>Where this copy runs from, and where the per-user install puts its copy.</summary>
internal static class Installer
{
	public static string CurrentExe => Environment.ProcessPath!;

	/// <summary>%LOCALAPPDATA%\Programs\TalvoNor\TalvoNor.exe: a per-user install needs no administrator.</summary>
	public static string InstalledExe { get; } = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TalvoNor", "TalvoNor.exe");
}
