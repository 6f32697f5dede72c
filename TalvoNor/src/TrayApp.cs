using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Security.Cryptography;

using TalvoNor.Ui;
using Lorvalor.Core;
using Lorvalor.Protocol;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace TalvoNor;

/// <summary>
/// The agent, living in the tray. A left click on the icon opens the panel,
/// a right click shows the menu, and pairing requests get their own window.
/// </summary>
/// <remarks>
/// The link itself is run by Lorvalor.Core; what is here is the Windows side:
/// the tray icon, its windows and the clipboard.
/// </remarks>
internal sealed class TrayApp : ApplicationContext
{
	private readonly SynchronizationContext _ui;
	private readonly ILog _log;
	private readonly AgentCore _agent;
	private readonly WindowsPlatform _platform;
	private readonly MdnsAdvertiser _mdns;
	private readonly ClipboardWatcher _clipboard;
	private readonly NotifyIcon _icon;
	private readonly PairingWindow _pairing = new();
	private readonly ToolStripMenuItem _status = new("Başlıyor…") { Enabled = false };
	private readonly PanelWindow _panel;
	private readonly Updater _updater;
	private readonly List<RegisteredWaitHandle> _signals = [];
	private AgentStatus _lastStatus = new AgentStatus.Starting();

	public TrayApp(EventWaitHandle show, EventWaitHandle quit, bool firstRun = false)
	{
		// This is set before anything captures _ui, so every OnUi post runs on this thread once
		// its message loop is running.
		_ui = new WindowsFormsSynchronizationContext();
		SynchronizationContext.SetSynchronizationContext(_ui);
		_log = new FileLog();
		_platform = new WindowsPlatform(_ui, _log);
		var displays = new DisplayCatalog();
		var identity = IdentityStore.LoadOrCreate();

		var ice = new IceServerProvider(new AnonymousAuth(new DpapiSecretStore(), _log), _log);
		_agent = new AgentCore(
			identity, _platform, new DxgiScreenStreamer(displays, _log), new InputInjector(displays, _log),
			new TrustStore(AppPaths.State), _log, LorvalorConst.Port,
			topic => new RealtimeChannel(LorvalorCloud.Relay, topic, _log), ice);

		_mdns = new MdnsAdvertiser(_log);
		// Text copied here goes to the connected phone.
		_clipboard = new ClipboardWatcher(_platform, text => _agent.PushClipboard(text));

		_panel = new PanelWindow(_agent, _platform.ComputerName, _platform.AgentVersion, ExitThread);
		ElementHost.EnableModelessKeyboardInterop(_panel);
		ElementHost.EnableModelessKeyboardInterop(_pairing);
		_updater = new Updater(_log);
		_updater.Ready += (version, _) => OnUi(() => UpdateReady(version));
		_panel.InstallUpdate += InstallUpdate;
		// Each wait repeats and has no timeout, so every signal of show or quit fires again. The
		// callbacks run on the thread pool, which is why they go through OnUi. Both are
		// unregistered on exit.
		_signals.Add(ThreadPool.RegisterWaitForSingleObject(show, (_, _) => OnUi(_panel.ShowPanel), null, Timeout.Infinite, false));
		_signals.Add(ThreadPool.RegisterWaitForSingleObject(quit, (_, _) => OnUi(ExitThread), null, Timeout.Infinite, false));

		var menu = new ContextMenuStrip();
		menu.Items.Add(_status);
		menu.Items.Add(new ToolStripSeparator());
		menu.Items.Add("Lorvalor'yi aç", null, (_, _) => _panel.ShowPanel());
		var update = menu.Items.Add("Güncellemeleri denetle", null, (_, _) => _updater.CheckAsync());
		update.Enabled = Updater.CanUpdate;
		menu.Items.Add("Günlüğü aç", null, (_, _) => OpenLog());
		menu.Items.Add("Çık", null, (_, _) => ExitThread());

		_icon = new NotifyIcon
		{
			Icon = AppIcon(),
			Text = "Lorvalor",
			ContextMenuStrip = menu,
			Visible = true
		};
		// Right-click shows the menu; left-click toggles the panel.
		_icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) _panel.Toggle(); };

		_pairing.Approved += _agent.ApprovePairing;
		_pairing.Rejected += _agent.RejectPairing;
		_agent.StatusChanged += status => OnUi(() => ShowStatus(status));
		// A null code means pairing is over, which closes the pairing window.
		_agent.PairingCodeChanged += code => OnUi(() => { _panel.SetPairingCode(code); if (code is null) _pairing.Done(); else _pairing.ShowCode(code); });
		// A null name only clears the panel; the pairing window is not closed here.
		_agent.PairingRequestChanged += name => OnUi(() => { _panel.SetPairingRequest(name); if (name is not null) _pairing.ShowRequest(name); });
		_agent.DevicesChanged += devices => OnUi(() => _panel.SetDevices(devices));
		_agent.RelayChanged += online => OnUi(() => _panel.SetRelayOnline(online));
		_agent.UnlockChanged += (name, until) => OnUi(() =>
		{
			_panel.Unlocked(name, until);
			// A null until means access was closed, and that needs no balloon.
			if (until is { } at)
				_icon.ShowBalloonTip(
					8000,
					"Uzaktan erişim açıldı",
					$"{name} bu bilgisayara uzaktan erişimi {at.ToLocalTime():HH:mm}'e kadar açtı. " +
					"Sen istemediysen Lorvalor panelinden Kapalı'yı seç.",
					ToolTipIcon.Info);
		});

		// The agent starts only after every handler is attached, so no status or pairing event
		// raised during startup is lost.
		_agent.Start();
		_updater.Start();
		_log.Info($"TalvoNor {_platform.AgentVersion} started as {identity.Id} from {Installer.CurrentExe}");
		if (firstRun)
			_icon.ShowBalloonTip(
				10000,
				"TalvoNor kuruldu",
				"Telefonda Lorvalor'yi aç ve aynı Wi-Fi'da bu bilgisayarı seç. Lorvalor burada, saatin yanında; Başlat menüsünde de var.",
				ToolTipIcon.Info);
	}

	/// <summary>Marshal an agent event onto the UI thread. Scoped here so every
	/// handler above says what it does rather than where it runs.</summary>
	private void OnUi(Action action) => _ui.Post(_ => action(), null);

	/// <summary>
	/// Shows the downloaded update on the panel and installs it right away
	/// unless a phone is connected.
	/// </summary>
	private void UpdateReady(string version)
	{
		_panel.SetUpdate(version);
		// While a phone is connected the install waits, and ShowStatus picks it up at the next
		// Waiting status.
		if (_lastStatus is not AgentStatus.Connected)
			InstallUpdate();
	}

	/// <summary>
	/// Installs the downloaded update; the agent exits once the installer has
	/// taken over.
	/// </summary>
	private void InstallUpdate()
	{
		// With nothing downloaded there is nothing to do. The agent exits only when Install
		// reports that it has started.
		var package = _updater.ReadyFile;
		if (package is not null && _updater.Install(package))
			ExitThread();
	}

	/// <summary>
	/// The shell opens the log with its associated program. A missing file or a missing association
	/// is ignored.
	/// </summary>
	private static void OpenLog() { try { Process.Start(new ProcessStartInfo(AppPaths.Log) { UseShellExecute = true }); } catch { } }

	private void ShowStatus(AgentStatus status)
	{
		_lastStatus = status;
		_panel.SetStatus(status);
		// An update held back while a phone was connected is installed as soon as the agent goes
		// back to waiting. The menu text and mDNS are then left as they were.
		if (status is AgentStatus.Waiting && _updater.ReadyFile is not null)
		{
			InstallUpdate();
			return;
		}
		switch (status)
		{
			case AgentStatus.Starting: _status.Text = "Başlıyor…"; break;
			case AgentStatus.Waiting w:
				_status.Text = "Telefon bekleniyor";
				// Each Waiting status registers again, and Start drops the previous registration
				// first.
				_mdns.Start(_platform.ComputerName, _agent.Identity.Id, w.Port);
				break;
			case AgentStatus.Connected c: _status.Text = "Bağlı: " + c.Device; break;
			case AgentStatus.Failed f: _status.Text = "Hata: " + f.Message; break;
		}
		// The tooltip has a length limit, and a device name is unbounded.
		_icon.Text = Truncate("Lorvalor — " + _status.Text, 63);
	}

	private static Icon AppIcon()
	{
		// This falls back to the generic icon when the executable has none or cannot be read.
		try { return Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application; }
		catch { return SystemIcons.Application; }
	}

	/// <summary>
	/// length must be at least 1, and the result is never longer than length. For a 70-character
	/// text and 63, the result is 62 characters plus "…".
	/// </summary>
	private static string Truncate(string text, int length) => text.Length <= length ? text : text[..(length - 1)] + "…";

	protected override void ExitThreadCore()
	{
		// The waits are unregistered first, so a late show or quit signal posts nothing while the
		// windows are torn down.
		foreach (var signal in _signals) signal.Unregister(null);
		_updater.Dispose();
		// The icon is hidden before disposal so it leaves the tray at once.
		_icon.Visible = false;
		_icon.Dispose();
		_panel.Close();
		_pairing.Quit();
		_mdns.Dispose();
		_clipboard.Dispose();
		_agent.Dispose();
		base.ExitThreadCore();
	}
}

/// <summary>Where the agent keeps its state. One folder, and uninstall cleans it.</summary>
internal static class AppPaths
{
	public static string Root { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvalor");
	public static string Identity => Path.Combine(Root, "identity.bin");
	public static string State => Path.Combine(Root, "state.json");
	public static string Log => Path.Combine(Root, "agent.log");
}

/// <summary>
/// Secrets such as TURN credentials, sealed with DPAPI under the user's account:
/// another user on the same machine cannot read them, and the files are useless
/// on another machine or account.
/// </summary>
internal sealed class DpapiSecretStore : ISecretStore
{
	/// <summary>DPAPI entropy is not the secret. It keeps these files from
	/// decrypting even when another component is running as the same user.</summary>
	private static readonly byte[] Entropy = "talvonor-secret-v1"u8.ToArray();

	/// <summary>
	/// Secrets share a folder with the identity, state and log files, so a secret named "identity"
	/// would land on identity.bin.
	/// </summary>
	private static string PathFor(string name) => Path.Combine(AppPaths.Root, name + ".bin");

	public byte[]? Load(string name)
	{
		// A missing file and an undecryptable file both read as null; other IO errors propagate.
		try
		{
			return File.Exists(PathFor(name))
				? ProtectedData.Unprotect(File.ReadAllBytes(PathFor(name)), Entropy, DataProtectionScope.CurrentUser)
				: null;
		}
		catch (CryptographicException) { return null; } // another account, or the profile was restored elsewhere
	}

	public void Save(string name, byte[] data)
	{
		Directory.CreateDirectory(AppPaths.Root);
		File.WriteAllBytes(PathFor(name), ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser));
	}

	/// <summary>
	/// File.Delete does not throw for a missing file, so deleting an absent secret does nothing.
	/// </summary>
	public void Delete(string name) => File.Delete(PathFor(name));
}

/// <summary>
/// The agent's identity key. This is what a phone pins, so losing or rewriting
/// it un-pairs every phone. Sealed with DPAPI under the user's account: another
/// user on the same machine cannot read it.
/// </summary>
internal static class IdentityStore
{
	/// <summary>DPAPI entropy is not the key. It keeps this identity file from
	/// decrypting even when another component is running as the same user.</summary>
	private static readonly byte[] Entropy = "talvonor-identity-v1"u8.ToArray();

	public static Identity LoadOrCreate()
	{
		try
		{
			if (File.Exists(AppPaths.Identity))
				return new Identity(ProtectedData.Unprotect(File.ReadAllBytes(AppPaths.Identity), Entropy, DataProtectionScope.CurrentUser));
		}
		catch (CryptographicException) { }
		// A missing identity file, or one that will not decrypt under this account, gets a fresh
		// key written over it, which un-pairs every phone. Other IO errors are not caught and
		// propagate to the caller.
		var identity = Identity.Create();
		Directory.CreateDirectory(AppPaths.Root);
		File.WriteAllBytes(AppPaths.Identity, ProtectedData.Protect(identity.PrivateKey, Entropy, DataProtectionScope.CurrentUser));
		return identity;
	}
}

/// <summary>Rolls at 2 MB, so the log does not fill a disk.</summary>
internal sealed class FileLog : ILog
{
	private readonly object _lock = new();

	public FileLog()
	{
		Directory.CreateDirectory(AppPaths.Root);
		// The size is checked only at startup, so a long run can grow past 2 MB. Only one .old
		// file is kept.
		try { if (File.Exists(AppPaths.Log) && new FileInfo(AppPaths.Log).Length > 2_000_000) File.Move(AppPaths.Log, AppPaths.Log + ".old", overwrite: true); }
		catch (IOException) { }
	}

	public void Info(string message) => Write(message);
	public void Error(string message, Exception? error = null) => Write($"ERROR {message} {error}");

	private void Write(string line)
	{
		line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}";
		// This serialises writers from different threads so their lines do not interleave.
		lock (_lock)
		{
			try { File.AppendAllText(AppPaths.Log, line + Environment.NewLine); }
			catch (IOException) { } // a locked log file is no reason to stop the agent
		}
	}
}
