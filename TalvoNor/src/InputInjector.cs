using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Lorvalor.Core;
using Lorvalor.Protocol;

namespace TalvoNor;

/// <summary>
/// Plays the phone's pointer and keys on this computer through SendInput. The
/// phone speaks in logical points on the display it watches; Windows wants pixels.
/// </summary>
internal sealed class InputInjector(DisplayCatalog displays, ILog log) : IInputSink
{
	/// <summary>Wheel units per logical point: 120 (one notch, three lines) for about 60 points of swipe.</summary>
	private const double WheelPerPoint = 2;
	private static readonly TimeSpan LogEvery = TimeSpan.FromSeconds(30);

	private readonly object _lock = new();
	private readonly KeyTranslator _keys = new();
	private readonly HashSet<MouseButton> _held = [];
	private uint? _display;
	// Parts of a pixel or a wheel unit carried to the next event, so slow drags still add up.
	private double _restX, _restY, _wheelX, _wheelY;
	private DateTime _lastLogged = DateTime.MinValue;
	private int _failures;

	public void Attach(uint displayId)
	{
		lock (_lock) _display = displayId;
	}

	public void Handle(Control control)
	{
		lock (_lock)
		{
			switch (control)
			{
				case Control.Move m:
					{
						// Relative, like a real mouse: Windows applies the user's pointer speed to it.
						var scale = Display()?.Scale ?? 1;
						var dx = Take(ref _restX, m.Dx * scale);
						var dy = Take(ref _restY, m.Dy * scale);
						if (dx != 0 || dy != 0) Send(Native.Mouse(Native.MOUSEEVENTF_MOVE, dx, dy, 0));
						break;
					}
				case Control.MoveTo to:
					{
						var display = Display();
						double x = (display?.Left ?? 0) + to.X * (display?.Scale ?? 1);
						double y = (display?.Top ?? 0) + to.Y * (display?.Scale ?? 1);
						// Absolute positions are 0..65535 across the whole virtual desktop, whose origin
						// is left of or above the primary screen when a screen sits there.
						var desktop = System.Windows.Forms.SystemInformation.VirtualScreen;
						int nx = (int)Math.Round((x - desktop.Left) * 65535 / (desktop.Width - 1));
						int ny = (int)Math.Round((y - desktop.Top) * 65535 / (desktop.Height - 1));
						Send(Native.Mouse(Native.MOUSEEVENTF_MOVE | Native.MOUSEEVENTF_ABSOLUTE | Native.MOUSEEVENTF_VIRTUALDESK, nx, ny, 0));
						break;
					}
				case Control.Button b:
					// Each down and up goes as the phone gives it; Windows counts double clicks
					// from their timing itself, so the click count needs nothing more.
					if (b.Down) _held.Add(b.Which); else _held.Remove(b.Which);
					Send(Native.Mouse(ButtonFlag(b.Which, b.Down), 0, 0, 0));
					break;
				case Control.Scroll s:
					{
						// Every phase scrolls, momentum too, so a flick coasts as it does on the phone.
						// The content follows the fingers: dragging down scrolls up, a positive wheel.
						var wheel = Take(ref _wheelY, s.Dy * WheelPerPoint);
						var hwheel = Take(ref _wheelX, -s.Dx * WheelPerPoint);
						var inputs = new List<Native.INPUT>(2);
						if (wheel != 0) inputs.Add(Native.Mouse(Native.MOUSEEVENTF_WHEEL, 0, 0, wheel));
						if (hwheel != 0) inputs.Add(Native.Mouse(Native.MOUSEEVENTF_HWHEEL, 0, 0, hwheel));
						Send([.. inputs]);
						break;
					}
				case Control.Key k:
					SendKeys(_keys.Translate(k.Code, k.Down, k.Modifiers));
					break;
				case Control.Text t:
					{
						// Each UTF-16 unit on its own, a surrogate pair as two: Windows joins them.
						var inputs = new Native.INPUT[t.Value.Length * 2];
						for (var i = 0; i < t.Value.Length; i++)
						{
							inputs[2 * i] = Native.Key(t.Value[i], Native.KEYEVENTF_UNICODE);
							inputs[2 * i + 1] = Native.Key(t.Value[i], Native.KEYEVENTF_UNICODE | Native.KEYEVENTF_KEYUP);
						}
						Send(inputs);
						break;
					}
			}
		}
	}

	public void ReleaseAll()
	{
		lock (_lock)
		{
			SendKeys(_keys.ReleaseAll());
			foreach (var button in _held) Send(Native.Mouse(ButtonFlag(button, false), 0, 0, 0));
			_held.Clear();
		}
	}

	/// <summary>The attached display, else the primary one; null only before any screen is known.</summary>
	private DisplayCatalog.Monitor? Display() =>
		(_display is { } id ? displays.Find(id) : null) ?? displays.Primary();

	private static uint ButtonFlag(MouseButton which, bool down) => which switch
	{
		MouseButton.Right => down ? Native.MOUSEEVENTF_RIGHTDOWN : Native.MOUSEEVENTF_RIGHTUP,
		_ => down ? Native.MOUSEEVENTF_LEFTDOWN : Native.MOUSEEVENTF_LEFTUP,
	};

	/// <summary>The whole part of what has built up, leaving the fraction for next time.</summary>
	private static int Take(ref double rest, double delta)
	{
		rest += delta;
		var whole = (int)Math.Truncate(rest);
		rest -= whole;
		return whole;
	}

	private void SendKeys(List<KeyAction> actions)
	{
		var inputs = new Native.INPUT[actions.Count];
		for (var i = 0; i < actions.Count; i++)
		{
			var a = actions[i];
			var flags = Native.KEYEVENTF_SCANCODE
				| (a.Extended ? Native.KEYEVENTF_EXTENDEDKEY : 0)
				| (a.Down ? 0 : Native.KEYEVENTF_KEYUP);
			inputs[i] = Native.Key(a.Scan, flags);
		}
		Send(inputs);
	}

	private void Send(params Native.INPUT[] inputs)
	{
		if (Native.Send(inputs)) return;
		// Refused input (the secure desktop) fails every event while it lasts, so the log gets
		// one line per while with the count since the last.
		var error = Marshal.GetLastPInvokeError();
		_failures++;
		if (DateTime.UtcNow - _lastLogged < LogEvery) return;
		log.Error($"SendInput failed {_failures} time(s), last error {error}");
		_lastLogged = DateTime.UtcNow;
		_failures = 0;
	}
}
