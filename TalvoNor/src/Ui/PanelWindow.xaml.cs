using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Lorvalor.Core;

namespace TalvoNor.Ui;

/// <summary>
/// The panel that opens when the tray icon is clicked. Anchored to the work
/// area's corner, dismissed when it loses focus, and reconciled with outside
/// state each time it opens.
///
/// Holds status, pairing, remote-access mode, paired phones, a few switches, and quit.
/// </summary>
internal partial class PanelWindow : Window
{
    private readonly AgentCore _agent;
    private readonly UiSettings _settings = UiSettings.Load();
    private static readonly System.Globalization.CultureInfo Turkish =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    private AgentStatus _status = new AgentStatus.Starting();
    private string? _code;
    private string? _request;
    private string? _confirmForget;
    private bool _confirmForgetAll;
    private IReadOnlyList<PairedDevice> _devices = [];
    private RemoteAccess _mode;
    /// <summary>Whether the relay connection is up at all.</summary>
    private bool _relayOnline;
    /// <summary>Until when a phone has unlocked remote access, if it has.</summary>
    private DateTimeOffset? _unlockedUntil;
    /// <summary>Whether the full history is showing rather than just the last entry.</summary>
    private bool _showHistory;
    /// <summary>Stops the mode buttons reacting while Refresh sets them.</summary>
    private bool _syncing;
    /// <summary>When the panel last closed, so the tray click that caused that close
    /// on the way down does not reopen it on the way up.</summary>
    private DateTime _hiddenAt = DateTime.MinValue;

    public PanelWindow(AgentCore agent, string computerName, string version, Action quit)
    {
        InitializeComponent();
        _agent = agent;
        _mode = agent.RemoteAccess;
        UiTheme.Apply(Resources);
        Logo.Source = UiTheme.Logo;
        ComputerName.Text = computerName;
        VersionText.Text = "TalvoNor " + version;

        DisconnectButton.Click += (_, _) => _agent.Disconnect();
        ApproveButton.Click += (_, _) => _agent.ApprovePairing();
        RejectButton.Click += (_, _) => _agent.RejectPairing();
        // The "Açık" button stands for RemoteAccess.On and "Beklemede" for Standby.
        // Refresh, InternetState and RefreshHistory use the same pairing, so any change here has to
        // be made in all four places.
        ModeOn.Checked += (_, _) => ChangeMode(RemoteAccess.On);
        ModeStandby.Checked += (_, _) => ChangeMode(RemoteAccess.Standby);
        ModeOff.Checked += (_, _) => ChangeMode(RemoteAccess.Off);
        HistoryButton.Click += (_, _) => { _showHistory = !_showHistory; Refresh(); };
        RemoveAllButton.Click += (_, _) => { _confirmForgetAll = true; Refresh(); };
        CancelAllButton.Click += (_, _) => { _confirmForgetAll = false; Refresh(); };
        ConfirmAllButton.Click += (_, _) =>
        {
            _confirmForgetAll = false;
            _agent.ForgetAllDevices();
            Refresh();
        };
        KeepAwakeSwitch.Click += (_, _) =>
        {
            _settings.KeepAwake = KeepAwakeSwitch.IsChecked == true;
            _settings.Save();
            KeepAwake.Apply(_settings.KeepAwake);
        };
        AutostartSwitch.Click += (_, _) =>
        {
            try { Autostart.Enabled = AutostartSwitch.IsChecked == true; }
            catch { /* registry blocked: the switch snaps back to the truth */ }
            AutostartSwitch.IsChecked = Autostart.Enabled;
        };
        LogButton.Click += (_, _) => OpenLog();
        UpdateButton.Click += (_, _) => InstallUpdate?.Invoke();
        QuitButton.Click += (_, _) => quit();

        // Escape dismisses.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) HidePanel(); };
        // Clicking anywhere outside a flyout dismisses it - the one Windows rule
        // every user already knows. Deactivation is guarded against the tray
        // click that is about to reopen this, so a click on the icon of an open
        // panel closes it rather than flickering shut and open.
        Deactivated += (_, _) => HidePanel();
        // SizeToContent changes the height whenever a card, prompt or history line appears or
        // goes. The panel is re-anchored each time so its bottom edge stays on the taskbar margin.
        SizeChanged += (_, _) => Place();

        SourceInitialized += (_, _) =>
        {
            UiTheme.ApplyChrome(this, dark: true);
            // Kept off the taskbar and alt-tab: this is a panel, not an application.
            IntPtr handle = new WindowInteropHelper(this).Handle;
            Native.SetWindowLongPtr(handle, Native.GWL_EXSTYLE,
                Native.GetWindowLongPtr(handle, Native.GWL_EXSTYLE) | Native.WS_EX_TOOLWINDOW);
        };

        // The palette comes from live resources, so changing Windows's
        // light/dark setting only has to recolour what is on screen - there is
        // nothing to remember or restart. It arrives on a background thread.
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnThemeChanged;
        // SystemEvents is static and keeps a reference to the handler. Without this, a closed
        // window would still be reachable and still receive theme changes.
        Closed += (_, _) => Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnThemeChanged;

        // The keep-awake setting is applied at start rather than only when the panel is opened.
        KeepAwake.Apply(_settings.KeepAwake);

        Refresh();
    }

    /// <summary>Asks the tray app to replace itself with the update it offered.</summary>
    public event Action? InstallUpdate;

    public void SetStatus(AgentStatus status) { _status = status; Refresh(); }

    /// <summary>
    /// A pairing request is only shown while a code exists, because the card's visibility follows
    /// _code. Dropping the code therefore drops the request too.
    /// </summary>
    public void SetPairingCode(string? code) { _code = code; if (code is null) _request = null; Refresh(); }

    public void SetPairingRequest(string name) { _request = name; Refresh(); }

    public void SetDevices(IReadOnlyList<PairedDevice> devices)
    {
        _devices = devices;
        // A device removed elsewhere must not leave its "Kaldır?" prompt behind.
        if (_confirmForget is not null && devices.All(d => d.Id != _confirmForget)) _confirmForget = null;
        // With fewer than two phones the "Hepsini kaldır" button is hidden, so a pending
        // confirmation is cleared here rather than left with nothing to confirm.
        if (devices.Count < 2) _confirmForgetAll = false;
        Refresh();
    }

    /// <summary>Shows that an update is ready. It installs itself while no phone is
    /// connected, or right away from the button.</summary>
    public void SetUpdate(string? version)
    {
        UpdateText.Text = $"TalvoNor {version} hazır. Telefon bağlı değilken kendiliğinden yüklenir.";
        UpdateBar.Visibility = Visibility.Visible;
    }

    /// <summary>Whether the relay connection is up.</summary>
    public void SetRelayOnline(bool online) { _relayOnline = online; Refresh(); }

    /// <summary>A phone has unlocked remote access, or its unlock has run out.
    /// Recorded in the panel's history.</summary>
    public void Unlocked(string name, DateTimeOffset? until)
    {
        _unlockedUntil = until;
        string when = DateTimeOffset.Now.ToString("HH:mm", Turkish);
        _settings.RemoteEvents.Insert(0, until is { } u
            ? $"{when} · {name} uzaktan erişimi açtı ({u.ToLocalTime():HH:mm}'e kadar)"
            : $"{when} · {name} için süre bitti, yeniden beklemede");
        // New entries go in at index 0, so cutting from index 30 drops the oldest. For example, 31
        // entries gives RemoveRange(30, 1).
        if (_settings.RemoteEvents.Count > 30) _settings.RemoteEvents.RemoveRange(30, _settings.RemoteEvents.Count - 30);
        _settings.Save();
        Refresh();
    }

    /// <summary>Tray click. Open, or close if open; the guard stops the click
    /// that is about to follow this panel's own dismissal from reopening it.</summary>
    public void Toggle()
    {
        // Deactivated hides the panel on the press over the tray icon, and this call comes with
        // the release. Inside 300 ms the two are treated as one click, so the panel stays shut.
        if (IsVisible) HidePanel();
        else if ((DateTime.UtcNow - _hiddenAt).TotalMilliseconds >= 300) ShowPanel();
    }

    /// <summary>Opens in place, or brings forward if already open.</summary>
    public void ShowPanel()
    {
        // Switches read state from outside this window, so opening it is the one
        // moment they could be wrong - reconciled here, not while it is closed.
        AutostartSwitch.IsChecked = Autostart.Enabled;
        KeepAwakeSwitch.IsChecked = _settings.KeepAwake;
        Refresh();
        // Show() must run before Place() can read a window rectangle. Parking the window
        // off-screen first keeps it from flashing at its default position.
        if (!IsVisible) { Left = -32000; Top = -32000; Show(); }  // off-screen until placed
        Place();
        Activate();
    }

    private void HidePanel()
    {
        // Hide() can itself raise Deactivated, which calls back here. This guard stops that second
        // pass.
        if (!IsVisible) return;
        Hide();
        _hiddenAt = DateTime.UtcNow;
        // Transient prompts and the expanded history are reset, so every opening starts from the
        // plain view.
        _confirmForget = null;
        _confirmForgetAll = false;
        _showHistory = false;
    }

    private void Place()
    {
        if (!IsVisible) return;
        IntPtr h = new WindowInteropHelper(this).Handle;
        // With no handle yet, or no rectangle, the window keeps wherever it is until the next
        // SizeChanged or opening.
        if (h == 0 || !Native.GetWindowRect(h, out Native.RECT w)) return;

        // The monitor the panel was opened from, and that monitor's own scale:
        // the window rectangle is in pixels, so the margin has to be too.
        Native.GetCursorPos(out Native.POINT cursor);
        System.Windows.Forms.Screen monitor = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(cursor.X, cursor.Y));
        System.Drawing.Rectangle work = monitor.WorkingArea, whole = monitor.Bounds;
        // The margin is 12 device-independent units converted to pixels. At 144 DPI that is 12 ×
        // 144 / 96 = 18 px.
        double px = 12 * Native.GetDpiForWindow(h) / 96.0;

        int width = w.Right - w.Left, height = w.Bottom - w.Top;
        // Example: a work area ending at 1920 px with a 540 px wide window and an 18 px margin
        // gives 1920 − 540 − 18 = 1362.
        int right = work.Right - width - (int)Math.Round(px);
        int bottom = work.Bottom - height - (int)Math.Round(px);
        // Taskbar at the top: sit under it, not round its corner left of it.
        if (work.Top > whole.Top) bottom = work.Top + (int)Math.Round(px);
        // Taskbar at the left: the same, mirrored.
        else if (work.Left > whole.Left) right = work.Left + (int)Math.Round(px);

        // Math.Max keeps the top-left corner inside the work area when the panel is larger than
        // it. SWP_NOSIZE means the 0, 0 size is ignored. SWP_NOACTIVATE is used because ShowPanel
        // activates the window itself right after.
        Native.SetWindowPos(h, Native.HWND_TOPMOST, Math.Max(work.Left, right), Math.Max(work.Top, bottom),
            0, 0, Native.SWP_NOACTIVATE | Native.SWP_NOSIZE);
    }

    private void OnThemeChanged(object? sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
    {
        // Only these two categories carry the light/dark and accent changes; all other preference
        // changes are ignored.
        if (e.Category is not (Microsoft.Win32.UserPreferenceCategory.General
            or Microsoft.Win32.UserPreferenceCategory.Color)) return;
        // Resources and controls belong to the dispatcher thread, and this event arrives
        // elsewhere, so the work is posted to the dispatcher.
        Dispatcher.BeginInvoke(() =>
        {
            UiTheme.Apply(Resources);
            UiTheme.ApplyChrome(this, dark: true);
            Refresh();
        });
    }

    /// <summary>The current value of a theme brush, so the per-refresh code
    /// below stays legible while taking colours from live resources.</summary>
    private System.Windows.Media.Brush Paint(string key) => (System.Windows.Media.Brush)Resources[key];

    private void Refresh()
    {
        (StatusText.Text, string dot) = _status switch
        {
            AgentStatus.Starting => ("Başlatılıyor…", "Idle"),
            AgentStatus.Waiting => ("Telefon bekleniyor", "Accent"),
            AgentStatus.Connected c => (c.Internet ? $"{c.Device} internetten bağlı" : $"{c.Device} bağlı", "Good"),
            AgentStatus.Failed f => ("Hata: " + f.Message, "Danger"),
            _ => ("", "Idle"),
        };
        StatusDot.Fill = Paint(dot);
        DisconnectButton.Visibility = _status is AgentStatus.Connected ? Visibility.Visible : Visibility.Collapsed;

        PairingCard.Visibility = _code is null ? Visibility.Collapsed : Visibility.Visible;
        // A pending request takes precedence over the code. Approve is shown only for a request;
        // with a code alone, approval happens on the phone's side of the flow.
        if (_request is not null)
        {
            // A phone asks to pair and needs approval here.
            PairingTitle.Text = $"“{_request}” eşleşmek istiyor";
            PairingCode.Visibility = Visibility.Collapsed;
            PairingHint.Text = "Eşleşen telefon bu bilgisayarın ekranını görür, fare ve klavyesini kullanır. Telefon senin değilse reddet.";
            ApproveButton.Visibility = Visibility.Visible;
        }
        else if (_code is { } code)
        {
            PairingTitle.Text = "Bir telefon bağlanmak istiyor";
            // Six-character codes are split 3 + 3 for reading, so "123456" shows as "123 456".
            // Other lengths are shown unchanged.
            PairingCode.Text = code.Length == 6 ? $"{code[..3]} {code[3..]}" : code;
            PairingCode.Visibility = Visibility.Visible;
            PairingHint.Text = "Telefonda bu kodu gir, sonra burada onayla.";
            ApproveButton.Visibility = Visibility.Collapsed;
        }

        // Setting IsChecked raises Checked, which would call ChangeMode. This flag makes those
        // calls return without acting.
        _syncing = true;
        ModeOn.IsChecked = _mode == RemoteAccess.On;
        ModeStandby.IsChecked = _mode == RemoteAccess.Standby;
        ModeOff.IsChecked = _mode == RemoteAccess.Off;
        _syncing = false;

        (string dotKey, string text) = InternetState();
        InternetDot.Fill = Paint(dotKey);
        InternetText.Text = text;

        RefreshHistory();

        // "Hepsini kaldır" only where there is more than one phone to remove.
        RemoveAllButton.Visibility = _devices.Count > 1 && !_confirmForgetAll ? Visibility.Visible : Visibility.Collapsed;
        ConfirmAll.Visibility = _confirmForgetAll ? Visibility.Visible : Visibility.Collapsed;

        NoPhones.Visibility = _devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        PhoneList.Children.Clear();
        foreach (PairedDevice device in _devices) PhoneList.Children.Add(PhoneRow(device));
    }

    /// <summary>What the internet path is doing at the moment, in words.</summary>
    private (string dot, string text) InternetState()
    {
        switch (_mode)
        {
            case RemoteAccess.On:
                if (!_relayOnline) return ("Idle", "İnternete bağlanıyor…");
                return ("Good", "Eşleşmiş telefonların bu bilgisayara her yerden ulaşır.");
            case RemoteAccess.Standby:
                // An unlock that has run out falls through to the general text. DateTimeOffset
                // compares instants, so a local offset on until does not matter.
                if (_unlockedUntil is { } until && until > DateTimeOffset.UtcNow)
                    return ("Caution", $"Bir telefon uzaktan erişimi {until.ToLocalTime():HH:mm}'e kadar açtı. " +
                        "Süre bitince yeniden kapanır.");
                return ("Caution", "Aynı Wi-Fi'dan her zaman bağlanılır. Dışarıdan, telefon Face ID ya da " +
                    "Touch ID ile açana kadar kapalı kalır; açılınca bir saat sürer ve bu bilgisayar haber verir.");
            default:
                return ("Idle", "Yalnızca aynı Wi-Fi. Bu bilgisayara dışarıdan hiçbir şey ulaşamaz.");
        }
    }

    /// <summary>The most recent first, then the rest behind "Geçmiş".</summary>
    private void RefreshHistory()
    {
        // Not shown while access is open to every paired phone.
        var events = _settings.RemoteEvents;
        // The history row is hidden in On and whenever there are no entries. The button below
        // only appears once there is more than one entry to expand.
        HistoryRow.Visibility = _mode == RemoteAccess.On || events.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        HistoryButton.Visibility = events.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        HistoryButton.Content = _showHistory ? "Gizle" : "Geçmiş";
        HistoryLines.Children.Clear();
        // Of up to 30 stored entries, the expanded view shows at most the newest 10.
        foreach (string line in _showHistory ? events.Take(10) : events.Take(1))
            HistoryLines.Children.Add(new TextBlock
            {
                Text = line, Style = (Style)Resources["Small"],
                TextTrimming = _showHistory ? TextTrimming.None : TextTrimming.CharacterEllipsis,
                TextWrapping = _showHistory ? TextWrapping.Wrap : TextWrapping.NoWrap,
                Margin = new Thickness(0, 0, 0, 3),
            });
    }

    private void ChangeMode(RemoteAccess mode)
    {
        if (_syncing || mode == _mode) return;
        _mode = mode;
        // A stored unlock belongs to the previous mode and is not carried into the new one.
        _unlockedUntil = null;
        _agent.SetRemoteAccess(mode);
        Refresh();
    }

    private FrameworkElement PhoneRow(PairedDevice device)
    {
        var row = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new Border { Style = (Style)Resources["IconTileBox"], Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        icon.Child = new TextBlock { Text = "\uE8EA", Style = (Style)Resources["Icon"] };  // Phone
        row.Children.Add(icon);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = device.Name, FontSize = 13, Foreground = Paint("Text"), TextTrimming = TextTrimming.CharacterEllipsis,
        });
        text.Children.Add(new TextBlock
        {
            Text = Detail(device), FontSize = 12, Foreground = Paint("Secondary"), TextTrimming = TextTrimming.CharacterEllipsis,
        });
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        FrameworkElement action;
        // _confirmForget holds a single id, so at most one row is ever in its confirm state.
        if (_confirmForget == device.Id)
        {
            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            var cancel = new Button { Content = "Vazgeç", Style = (Style)Resources["StandardButton"] };
            cancel.Click += (_, _) => { _confirmForget = null; Refresh(); };
            var remove = new Button { Content = "Kaldır", Style = (Style)Resources["DangerButton"], Margin = new Thickness(6, 0, 0, 0) };
            // _confirmForget is not cleared here. SetDevices clears it once the removed device no
            // longer appears in the list.
            remove.Click += (_, _) => _agent.ForgetDevice(device.Id);
            actions.Children.Add(cancel);
            actions.Children.Add(remove);
            action = actions;
        }
        else
        {
            var remove = new Button { Style = (Style)Resources["SubtleButton"] };
            remove.Content = new TextBlock { Text = "\uE74D", Style = (Style)Resources["Icon"], FontSize = 14 };  // Delete
            remove.ToolTip = "Bu telefonu kaldır. Bağlıysa hemen kesilir; geri gelmesi için burada yeniden eşleşmesi gerekir.";
            remove.Width = 32; remove.Height = 32; remove.Padding = new Thickness(0);
            remove.VerticalAlignment = VerticalAlignment.Center; remove.HorizontalAlignment = HorizontalAlignment.Right;
            remove.Click += (_, _) => { _confirmForget = device.Id; Refresh(); };
            action = remove;
        }
        Grid.SetColumn(action, 2);
        row.Children.Add(action);
        return row;
    }

    private static string Detail(PairedDevice device)
    {
        // The last connection is preferred over the pairing time. A device with neither is shown
        // as never connected.
        if (device.LastSeen is { } seen) return "Son bağlantı: " + Relative(seen);
        if (device.PairedAt is { } paired) return "Eşleşme: " + paired.ToLocalTime().ToString("d MMM HH:mm", Turkish);
        return "Henüz bağlanmadı";
    }

    private static string Relative(DateTimeOffset date)
    {
        TimeSpan since = DateTimeOffset.Now - date;
        // Values are truncated, so 90 minutes gives "1 saat önce" and 3.9 days gives "3 gün önce";
        // between one and two days gives "dün". A date in the future gives a negative span and
        // lands on "az önce".
        if (since.TotalMinutes < 1) return "az önce";
        if (since.TotalHours < 1) return $"{(int)since.TotalMinutes} dk önce";
        if (since.TotalDays < 1) return $"{(int)since.TotalHours} saat önce";
        if (since.TotalDays < 2) return "dün";
        if (since.TotalDays < 7) return $"{(int)since.TotalDays} gün önce";
        return date.ToLocalTime().ToString("d MMMM", Turkish);
    }

    /// <summary>Opens the log file with whatever the system uses for it.</summary>
    private static void OpenLog()
    {
        // Opening a file with its associated program needs UseShellExecute, which is false by
        // default on .NET Core and later.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppPaths.Log) { UseShellExecute = true }); }
        catch { /* nothing has been logged yet */ }
    }
}
