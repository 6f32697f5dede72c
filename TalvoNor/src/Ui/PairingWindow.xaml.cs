using System.ComponentModel;
using System.Windows;
using Microsoft.Win32;

namespace TalvoNor.Ui;

/// <summary>
/// The on-screen consent popup. When a phone wants to connect, the connection
/// goes ahead only if the person at the computer presses <c>Allow</c>.
/// </summary>
internal partial class PairingWindow : Window
{
    /// <summary>Raised when the person at the computer presses Allow.</summary>
    public event Action? Approved;

    /// <summary>Raised when they press Reject or close the window.</summary>
    public event Action? Rejected;

    private bool _answered;
    private bool _quitting;

    public PairingWindow()
    {
        InitializeComponent();

        // Dark or light, chosen on this computer (UiTheme).
        UiTheme.Apply(Resources);
        Logo.Source = UiTheme.Logo;

        ApproveButton.Click += (_, _) =>
        {
            // Allow leaves the window shown; hiding is left to Done.
            _answered = true;
            Approved?.Invoke();
        };

        RejectButton.Click += (_, _) =>
        {
            _answered = true;
            Rejected?.Invoke();
            Hide();
        };

        // The title bar follows the theme too.
        SourceInitialized += (_, _) => UiTheme.ApplyChrome(this, false);

        // Switching between light and dark (Windows Settings, or a different
        // theme) repaints this window on its dispatcher thread.
        SystemEvents.UserPreferenceChanged += OnThemeChanged;
    }

    /// <summary>
    /// Shows a pairing code for the person to enter on the phone.
    /// </summary>
    public void ShowCode(string code)
    {
        // Each new request starts unanswered, so closing it reports Rejected.
        _answered = false;
        TitleText.Text = "Bir telefon bu bilgisayara bağlanmak istiyor";
        // Six characters are split in the middle, so "123456" shows as "123 456"; other lengths
        // are shown as given.
        CodeText.Text = code.Length == 6 ? $"{code[..3]} {code[3..]}" : code;
        CodeBox.Visibility = Visibility.Visible;
        HintText.Text = "Kodu telefona gir, sonra burada onayla. Sen istemediysen reddet.";
        // With a code shown there is no Allow button; the outcome comes through Done, Reject or
        // closing.
        ApproveButton.Visibility = Visibility.Collapsed;
        Present();
    }

    /// <summary>
    /// A plain yes/no with the phone's name.
    /// </summary>
    public void ShowRequest(string phoneName)
    {
        _answered = false;
        TitleText.Text = $"“{phoneName}” bu bilgisayarla eşleşmek istiyor";
        CodeBox.Visibility = Visibility.Collapsed;
        HintText.Text = "Eşleşen telefon bu bilgisayarın ekranını görür, fare ve klavyesini kullanır. Telefon senin değilse reddet.";
        ApproveButton.Visibility = Visibility.Visible;
        Present();
        // Keyboard focus starts on Reject, not Allow.
        RejectButton.Focus();
    }

    public void Done()
    {
        _answered = true;
        Hide();
    }

    /// <summary>Closes for good instead of just being hidden again.</summary>
    public void Quit()
    {
        _quitting = true;
        // SystemEvents is static and keeps its handlers, so without this the closed window stays
        // referenced and still receives theme changes.
        SystemEvents.UserPreferenceChanged -= OnThemeChanged;
        Close();
    }

    // Brings the popup up and to the front.
    private void Present()
    {
        if (!IsVisible) Show();
        // Brings the window back if it was minimized.
        WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_quitting) return;
        // Closing from the title bar only hides the window so the same instance serves the next
        // request; only Quit lets the close go through.
        e.Cancel = true;
        Hide();
        // Closing counts as Reject only while the current request is unanswered, so one request
        // never reports twice.
        if (!_answered) Rejected?.Invoke();
    }

    // UserPreferenceChanged may be raised on another thread; the repaint runs
    // on this window's dispatcher.
    private void OnThemeChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category is not (UserPreferenceCategory.General or UserPreferenceCategory.Color))
            return;

        Dispatcher.BeginInvoke(() =>
        {
            UiTheme.Apply(Resources);
            UiTheme.ApplyChrome(this, false);
        });
    }
}
