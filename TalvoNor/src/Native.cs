using System;
using System.Runtime.InteropServices;

namespace TalvoNor;

/// <summary>
/// The Win32 calls the agent makes, under their Win32 names and layouts.
/// </summary>
internal static class Native
{
	// --- power (kernel32) ---

	public const uint ES_SYSTEM_REQUIRED = 0x00000001;
	public const uint ES_DISPLAY_REQUIRED = 0x00000002;
	/// <summary>Makes the state stay until the same thread changes it, rather than only reset the idle timers once.</summary>
	public const uint ES_CONTINUOUS = 0x80000000;

	[DllImport("kernel32.dll", ExactSpelling = true)]
	public static extern uint SetThreadExecutionState(uint esFlags);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
	public static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, char[]? packageFullName);

	// --- input (user32) ---

	public const uint INPUT_MOUSE = 0;
	public const uint INPUT_KEYBOARD = 1;

	public const uint MOUSEEVENTF_MOVE = 0x0001;
	public const uint MOUSEEVENTF_LEFTDOWN = 0x0002;
	public const uint MOUSEEVENTF_LEFTUP = 0x0004;
	public const uint MOUSEEVENTF_RIGHTDOWN = 0x0008;
	public const uint MOUSEEVENTF_RIGHTUP = 0x0010;
	public const uint MOUSEEVENTF_WHEEL = 0x0800;
	public const uint MOUSEEVENTF_HWHEEL = 0x1000;
	public const uint MOUSEEVENTF_VIRTUALDESK = 0x4000;
	public const uint MOUSEEVENTF_ABSOLUTE = 0x8000;

	public const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
	public const uint KEYEVENTF_KEYUP = 0x0002;
	public const uint KEYEVENTF_UNICODE = 0x0004;
	public const uint KEYEVENTF_SCANCODE = 0x0008;

	[StructLayout(LayoutKind.Sequential)]
	public struct MOUSEINPUT
	{
		public int dx;
		public int dy;
		public uint mouseData;
		public uint dwFlags;
		public uint time;
		public IntPtr dwExtraInfo;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct KEYBDINPUT
	{
		public ushort wVk;
		public ushort wScan;
		public uint dwFlags;
		public uint time;
		public IntPtr dwExtraInfo;
	}

	/// <summary>The union inside INPUT; it is as large as MOUSEINPUT, its biggest member.</summary>
	[StructLayout(LayoutKind.Explicit)]
	public struct INPUTUNION
	{
		[FieldOffset(0)] public MOUSEINPUT mi;
		[FieldOffset(0)] public KEYBDINPUT ki;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct INPUT
	{
		public uint type;
		public INPUTUNION u;
	}

	[DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
	private static extern uint SendInput(uint cInputs, INPUT[] pInputs, int cbSize);

	/// <summary>
	/// Sends the inputs as one batch, which nothing else can interleave with. False when Windows
	/// took fewer than all of them; the reason is in Marshal.GetLastPInvokeError. Input that UIPI
	/// blocks (an elevated window in front) is dropped silently: neither the count nor the error says so.
	/// </summary>
	public static bool Send(INPUT[] inputs) =>
		inputs.Length == 0 || SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>()) == inputs.Length;

	public static INPUT Mouse(uint flags, int dx, int dy, int data) => new()
	{
		type = INPUT_MOUSE,
		u = new INPUTUNION { mi = new MOUSEINPUT { dx = dx, dy = dy, mouseData = unchecked((uint)data), dwFlags = flags } }
	};

	public static INPUT Key(ushort scan, uint flags) => new()
	{
		type = INPUT_KEYBOARD,
		u = new INPUTUNION { ki = new KEYBDINPUT { wScan = scan, dwFlags = flags } }
	};

	// --- clipboard (user32) ---

	[DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
	public static extern bool AddClipboardFormatListener(IntPtr hwnd);

	[DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
	public static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

	// --- DNS-SD (dnsapi, Windows 10 1809+) ---

	/// <summary>Called when a registration completes; pInstance is the OS's copy and is the callee's to free.</summary>
	[UnmanagedFunctionPointer(CallingConvention.Winapi)]
	public delegate void DnsServiceRegisterComplete(uint Status, IntPtr pQueryContext, IntPtr pInstance);

	[StructLayout(LayoutKind.Sequential)]
	public struct DNS_SERVICE_REGISTER_REQUEST
	{
		public uint Version;
		public uint InterfaceIndex;
		public IntPtr pServiceInstance;
		public IntPtr pRegisterCompletionCallback;
		public IntPtr pQueryContext;
		public IntPtr hCredentials;
		public int unicastEnabled; // BOOL
	}

	[DllImport("dnsapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
	public static extern IntPtr DnsServiceConstructInstance(
		string pServiceName, string pHostName, IntPtr pIp4, IntPtr pIp6,
		ushort wPort, ushort wPriority, ushort wWeight, uint dwPropertiesCount,
		[MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] keys,
		[MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] values);

	[DllImport("dnsapi.dll", ExactSpelling = true)]
	public static extern void DnsServiceFreeInstance(IntPtr pInstance);

	[DllImport("dnsapi.dll", ExactSpelling = true)]
	public static extern uint DnsServiceRegister(ref DNS_SERVICE_REGISTER_REQUEST pRequest, IntPtr pCancel);

	[DllImport("dnsapi.dll", ExactSpelling = true)]
	public static extern uint DnsServiceDeRegister(ref DNS_SERVICE_REGISTER_REQUEST pRequest, IntPtr pCancel);

	// --- DPI and windows ---

	public const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

	[DllImport("dwmapi.dll", ExactSpelling = true)]
	public static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

	/// <summary>dpiType 0 is MDT_EFFECTIVE_DPI, the DPI the user's scale setting gives.</summary>
	[DllImport("shcore.dll", ExactSpelling = true)]
	public static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

	[DllImport("user32.dll", ExactSpelling = true)]
	public static extern uint GetDpiForWindow(IntPtr hwnd);

	public const int GWL_EXSTYLE = -20;
	public const int WS_EX_TOOLWINDOW = 0x00000080;

	// 32-bit user32 has no ...Ptr exports: there the macros are the plain Long calls.
	public static IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex) =>
		IntPtr.Size == 8 ? GetWindowLongPtrW(hWnd, nIndex) : GetWindowLongW(hWnd, nIndex);

	public static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong) =>
		IntPtr.Size == 8 ? SetWindowLongPtrW(hWnd, nIndex, dwNewLong) : SetWindowLongW(hWnd, nIndex, (int)dwNewLong);

	[DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
	private static extern IntPtr GetWindowLongPtrW(IntPtr hWnd, int nIndex);

	[DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
	private static extern int GetWindowLongW(IntPtr hWnd, int nIndex);

	[DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
	private static extern IntPtr SetWindowLongPtrW(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

	[DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
	private static extern int SetWindowLongW(IntPtr hWnd, int nIndex, int dwNewLong);

	[StructLayout(LayoutKind.Sequential)]
	public struct RECT
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct POINT
	{
		public int X;
		public int Y;
	}

	[DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
	public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

	[DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
	public static extern bool GetCursorPos(out POINT lpPoint);

	public static readonly IntPtr HWND_TOPMOST = new(-1);
	public const uint SWP_NOSIZE = 0x0001;
	public const uint SWP_NOACTIVATE = 0x0010;

	[DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
	public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
}
