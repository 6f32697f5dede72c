using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Lorvalor.Core;

namespace TalvoNor;

/// <summary>
/// Keeps an unpackaged copy current: a small manifest beside the relay names the newest version
/// and its package; a newer one is downloaded here and handed to the tray, which decides when
/// to install it.
/// </summary>
internal sealed class Updater(ILog log) : IDisposable
{
	/// <summary>A public object in the relay project's storage, so updates need no host of their own.</summary>
	private static readonly Uri Manifest = new(new Uri(LorvalorCloud.SupabaseUrl), "/storage/v1/object/public/updates/talvonor.json");
	/// <summary>Packages are megabytes, well past the core's ten-second client.</summary>
	private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

	private readonly CancellationTokenSource _stop = new();
	private Timer? _timer;
	/// <summary>1 while a check runs, so the menu and the timer never download the same file at once.</summary>
	private int _checking;
	private Version? _ready;

	/// <summary>A packaged copy is updated by its package, never by this.</summary>
	public static bool CanUpdate => !Packaging.IsPackaged;

	/// <summary>The downloaded package, once there is one.</summary>
	public string? ReadyFile { get; private set; }

	/// <summary>Raised with the version and the package's path; it may come on any thread.</summary>
	public event Action<string, string>? Ready;

	/// <summary>A minute after start, so the agent is up first, then every six hours.</summary>
	public void Start()
	{
		if (CanUpdate) _timer = new Timer(_ => _ = CheckAsync(), null, TimeSpan.FromMinutes(1), TimeSpan.FromHours(6));
	}

	public async Task CheckAsync()
	{
		if (!CanUpdate || Interlocked.Exchange(ref _checking, 1) == 1) return;
		try
		{
			var manifest = await Http.GetFromJsonAsync<UpdateManifest>(Manifest, _stop.Token);
			// Anything not newer than this copy, or than the package already waiting, is left alone.
			if (manifest is null || !Version.TryParse(manifest.Version, out var version)) return;
			if (version <= (_ready ?? typeof(Updater).Assembly.GetName().Version)) return;

			// The URL may be relative to the manifest. A fixed name keeps the manifest from choosing
			// where the file lands; the extension stays, since the shell starts it by that.
			var package = new Uri(Manifest, manifest.Url);
			var path = Path.Combine(AppPaths.Root, "update" + Path.GetExtension(package.LocalPath));
			using (var response = await Http.GetAsync(package, HttpCompletionOption.ResponseHeadersRead, _stop.Token))
			{
				response.EnsureSuccessStatusCode();
				// Written aside first, so a cut-off download is never offered as the package.
				await using var file = File.Create(path + ".part");
				await response.Content.CopyToAsync(file, _stop.Token);
			}
			File.Move(path + ".part", path, overwrite: true);

			_ready = version;
			ReadyFile = path;
			log.Info($"update {manifest.Version} downloaded to {path}");
			Ready?.Invoke(manifest.Version, path);
		}
		// No network, no manifest yet, a bad file: the next check tries again.
		catch (Exception e) { if (!_stop.IsCancellationRequested) log.Error("update check failed", e); }
		finally { Volatile.Write(ref _checking, 0); }
	}

	/// <summary>Starts the package; the tray exits only when this says it started.</summary>
	public bool Install(string path)
	{
		try
		{
			// The shell starts whatever the package is (an .exe or an .msi) and asks for elevation if it needs it.
			bool started = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }) is not null;
			log.Info($"update {path} {(started ? "started" : "did not start")}");
			return started;
		}
		catch (Exception e) { log.Error("update install failed", e); return false; }
	}

	public void Dispose()
	{
		_timer?.Dispose();
		_stop.Cancel();
	}

	private sealed record UpdateManifest(string Version, string Url);
}
