using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Lorvalor.Core;
using Lorvalor.Protocol;

namespace TalvoNor;

/// <summary>
/// Wires the core's platform questions to Windows: clipboard (WinForms needs an
/// STA thread, which the tray is) and wake. Capture and injection have their
/// own types.
/// </summary>
internal sealed class WindowsPlatform(SynchronizationContext ui, ILog log) : IPlatform
{
	public string ComputerName { get; } = HostName();
	/// <summary>
	/// The version has three fields, for example 1.4.2, and "0.1.0" is used only when the assembly
	/// has no version.
	/// </summary>
	public string AgentVersion { get; } = $"{Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.0"} (win)";
	public string? LastFromPhone { get; private set; }

	public string PlatformName => "windows";
	public bool HasPermissions => true;

	public void WakeDisplay()
	{
		// Without the continuous flag this resets the idle timers once; it does not keep the
		// machine awake.
		_ = Native.SetThreadExecutionState(Native.ES_DISPLAY_REQUIRED | Native.ES_SYSTEM_REQUIRED);
		// A mouse move of zero is still input, which wakes a screen that has gone dark.
		Native.Send([Native.Mouse(Native.MOUSEEVENTF_MOVE, 0, 0, 0)]);
	}

	public void SetClipboard(string text)
	{
		// WinForms wants the clipboard set from the STA thread, so marshal onto it.
		ui.Post(_ =>
		{
			try
			{
				// This is recorded before the clipboard is written, so ClipboardWatcher recognises
				// the update notification it causes and does not send the text back to the phone.
				LastFromPhone = text;
				// Clipboard.SetText rejects an empty string, so empty text from the phone clears
				// the clipboard instead.
				if (text.Length == 0) Clipboard.Clear(); else Clipboard.SetText(text);
			}
			catch (ExternalException e) { log.Error("clipboard busy", e); } // another app held it
		}, null);
	}

	private static string HostName()
	{
		// An empty or failing host name falls back to Environment.MachineName.
		try { var name = Dns.GetHostName(); return string.IsNullOrWhiteSpace(name) ? Environment.MachineName : name; }
		catch { return Environment.MachineName; }
	}
}

/// <summary>
/// Telling the connected phone what was copied here. A message-only window
/// receives the clipboard's update notifications; text that just came from the
/// phone is not sent back.
/// </summary>
internal sealed class ClipboardWatcher : NativeWindow, IDisposable
{
	private const int WMClipboardUpdate = 0x031D;
	private static readonly IntPtr MessageOnly = new(-3);

	private readonly Action<string> _changed;
	private readonly WindowsPlatform _platform;
	private string? _last;

	public ClipboardWatcher(WindowsPlatform platform, Action<string> changed)
	{
		_platform = platform;
		_changed = changed;
		// Parent -3 makes a message-only window, which is never shown yet still receives the
		// clipboard notifications.
		CreateHandle(new CreateParams { Parent = MessageOnly });
		Native.AddClipboardFormatListener(Handle);
	}

	protected override void WndProc(ref Message m)
	{
		if (m.Msg == WMClipboardUpdate)
		{
			try
			{
				// Only text goes to the phone.
				if (Clipboard.ContainsText())
				{
					var text = Clipboard.GetText();
					// _last stops the same text being sent twice in a row, and LastFromPhone stops
					// an echo of what the phone just sent.
					if (text != _last && text != _platform.LastFromPhone)
					{
						_last = text;
						_changed(text);
					}
				}
			}
			catch (ExternalException) { } // another app is holding it open
		}
		// Every message, clipboard or not, still gets default handling.
		base.WndProc(ref m);
	}

	public void Dispose()
	{
		// The listener is removed while the handle still exists.
		Native.RemoveClipboardFormatListener(Handle);
		DestroyHandle();
	}
}

/// <summary>
/// Starting the agent when someone signs in.
///
/// Packaged, the switch goes through the package's startup task, whose state
/// is read back rather than assumed, since the user may turn it off in Settings.
///
/// Unpackaged, the Run value in HKCU does the same job.
/// </summary>
internal static class Autostart
{
	private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
	private const string Name = "TalvoNor";
	private const string TaskId = "TalvoNorStartup";

	public static bool Enabled
	{
		get
		{
			if (Packaging.IsPackaged)
			{
				// EnabledByPolicy counts as on. Every disabled state, including one the user set
				// in Settings, reads as off.
				var state = Task().State;
				return state is Windows.ApplicationModel.StartupTaskState.Enabled or Windows.ApplicationModel.StartupTaskState.EnabledByPolicy;
			}
			using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
			return key?.GetValue(Name) is string;
		}
		set
		{
			if (Packaging.IsPackaged)
			{
				var task = Task();
				if (value)
					task.RequestEnableAsync().AsTask().GetAwaiter().GetResult();
				else
					task.Disable();
				return;
			}
			using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
			// The Run value points at the installed copy when one exists, otherwise at the running
			// process.
			var exe = File.Exists(Installer.InstalledExe) ? Installer.InstalledExe : Environment.ProcessPath!;
			if (value)
				key.SetValue(Name, $"\"{exe}\""); // the path has spaces; unquoted it runs the wrong program
			else
				key.DeleteValue(Name, false);
		}
	}

	/// <summary>The startup task the package declares.</summary>
	private static Windows.ApplicationModel.StartupTask Task() =>
		Windows.ApplicationModel.StartupTask.GetAsync(TaskId).AsTask().GetAwaiter().GetResult();
}

/// <summary>Whether this process is a packaged one.</summary>
/// <remarks>
/// Asked once: an unpackaged process has no package full name.
/// </remarks>
internal static class Packaging
{
	private const int ErrorNoPackage = 15700;

	private static bool Check()
	{
		uint length = 0;
		// With a zero length and no buffer the call cannot return the name, so any result other
		// than ErrorNoPackage means a package exists.
		return Native.GetCurrentPackageFullName(ref length, null) != ErrorNoPackage;
	}

	/// <summary>
	/// This is evaluated once, when the type is first used.
	/// </summary>
	public static bool IsPackaged { get; } = Check();
}

/// <summary>
/// Announces this agent on the LAN as `_lorvalor._tcp`, so the phone finds it
/// without a QR and without anyone typing an address.
/// </summary>
/// <remarks>
/// Uses the DNS-SD API Windows has had since 10 1809. Where it is missing, the
/// phone connects by address and nothing else changes.
/// </remarks>
internal sealed class MdnsAdvertiser : IDisposable
{
	private readonly ILog _log;
	private IntPtr _instance;
	private Native.DNS_SERVICE_REGISTER_REQUEST _request;
	private Native.DnsServiceRegisterComplete? _callback; // held: the OS may call it after Register returns
	private bool _registered;

	public MdnsAdvertiser(ILog log) => _log = log;

	public void Start(string name, string agentId, int port)
	{
		// Calling Start again replaces the earlier registration instead of adding a second one.
		Stop();
		try
		{
			// A dot in the name would split the instance into extra labels.
			var host = Environment.MachineName + ".local";
			var instance = name.Replace('.', ' ') + "." + LorvalorConst.ServiceType + ".local";
			// The last count, 2, must match the length of both the key and value arrays (id and
			// platform).
			_instance = Native.DnsServiceConstructInstance(
				instance, host, nint.Zero, nint.Zero, (ushort)port, 0, 0, 2,
				[LorvalorConst.AgentIdKey, LorvalorConst.PlatformKey], [agentId, "windows"]);
			if (_instance == IntPtr.Zero)
			{
				_log.Error("mDNS: could not build the service instance");
				return;
			}
			_callback = (status, _, registered) =>
			{
				_log.Info($"mDNS: registered '{name}' on {port} (status {status})");
				if (registered != IntPtr.Zero) Native.DnsServiceFreeInstance(registered);
			};
			// The request is kept in a field because DnsServiceDeRegister must be given the same
			// request.
			_request = new Native.DNS_SERVICE_REGISTER_REQUEST
			{
				Version = 1, // DNS_QUERY_REQUEST_VERSION1
				InterfaceIndex = 0,
				pServiceInstance = _instance,
				pRegisterCompletionCallback = Marshal.GetFunctionPointerForDelegate(_callback)
			};
			var status = Native.DnsServiceRegister(ref _request, IntPtr.Zero);
			// DNS_REQUEST_PENDING is not failure: registration completes later.
			_registered = status is 9506 or 0;
			if (!_registered) _log.Error($"mDNS: DnsServiceRegister returned {status}");
		}
		catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException)
		{
			_log.Error("mDNS: this Windows has no DNS-SD API (needs 10 1809+); connect by IP", e);
		}
	}

	public void Stop()
	{
		// There is no registration to undo when it never succeeded or has already ended.
		if (_registered)
		{
			try { Native.DnsServiceDeRegister(ref _request, IntPtr.Zero); } catch { }
			_registered = false;
		}
		// The instance Start built is freed once deregistered, or here too when registration failed.
		if (_instance != IntPtr.Zero) Native.DnsServiceFreeInstance(_instance);
		_instance = IntPtr.Zero;
	}

	public void Dispose() => Stop();
}
