using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TalvoNor.Ui;

/// <summary>
/// The windows' palette and styles, following the Windows light or dark app setting.
/// Everything goes into a window's own resources, which the XAML reads as DynamicResource,
/// so applying again after a theme change repaints what is on screen.
/// </summary>
internal static class UiTheme
{
	private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

	private sealed record Palette(
		string Background, string Surface, string Hover, string Text, string Secondary,
		string Idle, string Accent, string Good, string Caution, string Danger, string OnDanger);

	// Close to the Windows 11 system colours, so the windows sit comfortably beside Settings.
	private static readonly Palette Light = new("#F3F3F3", "#FBFBFB", "#E5E5E5", "#1A1A1A", "#5F5F5F",
		"#8A8A8A", "#005FB8", "#0F7B0F", "#9D5D00", "#C42B1C", "#FFFFFF");
	private static readonly Palette Dark = new("#202020", "#2D2D2D", "#3A3A3A", "#FFFFFF", "#C5C5C5",
		"#8A8A8A", "#4CC2FF", "#6CCB5F", "#FCE100", "#FF99A4", "#1A1A1A");

	/// <summary>The logo art is not part of the source; a transparent pixel holds its place.</summary>
	public static ImageSource Logo { get; } = Placeholder();

	/// <summary>Puts every brush and style the windows name into <paramref name="resources"/>.</summary>
	public static void Apply(ResourceDictionary resources)
	{
		Palette p = SystemIsDark() ? Dark : Light;
		foreach (var (key, colour) in new[]
		{
			("Text", p.Text), ("Secondary", p.Secondary), ("Idle", p.Idle), ("Accent", p.Accent),
			("Good", p.Good), ("Caution", p.Caution), ("Danger", p.Danger),
		})
			resources[key] = Paint(colour);

		resources["StandardButton"] = ButtonStyle(Paint(p.Surface), Paint(p.Text), Paint(p.Hover));
		resources["SubtleButton"] = ButtonStyle(Brushes.Transparent, Paint(p.Text), Paint(p.Hover));
		resources["DangerButton"] = ButtonStyle(Paint(p.Danger), Paint(p.OnDanger), Paint(p.Danger), 0.85);
		resources["Small"] = new Style(typeof(TextBlock))
		{
			Setters = { new Setter(TextBlock.FontSizeProperty, 12.0), new Setter(TextBlock.ForegroundProperty, Paint(p.Secondary)) },
		};
		resources["Icon"] = new Style(typeof(TextBlock))
		{
			Setters =
			{
				// Fluent Icons is Windows 11's; MDL2 Assets has the same code points on Windows 10.
				new Setter(TextBlock.FontFamilyProperty, new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")),
				new Setter(TextBlock.FontSizeProperty, 16.0),
				new Setter(TextBlock.ForegroundProperty, Paint(p.Text)),
				new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center),
				new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center),
			},
		};
		resources["IconTileBox"] = new Style(typeof(Border))
		{
			Setters =
			{
				new Setter(FrameworkElement.WidthProperty, 36.0), new Setter(FrameworkElement.HeightProperty, 36.0),
				new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
				new Setter(Border.BackgroundProperty, Paint(p.Surface)),
			},
		};
		// Text with no style of its own (radio buttons, switches, the pairing window's lines)
		// would stay black on the dark background.
		foreach (Type type in new[] { typeof(TextBlock), typeof(CheckBox), typeof(RadioButton) })
			resources[type] = new Style(type) { Setters = { new Setter(TextElement.ForegroundProperty, Paint(p.Text)) } };
	}

	/// <summary>
	/// The title bar goes dark when <paramref name="dark"/> asks for it, otherwise with the system
	/// setting. The background always follows the system, as the brushes from Apply do.
	/// </summary>
	public static void ApplyChrome(Window window, bool dark)
	{
		window.Background = Paint((SystemIsDark() ? Dark : Light).Background);
		int on = dark || SystemIsDark() ? 1 : 0;
		// Windows before 10 20H1 does not know the attribute and says so; the title bar stays light.
		_ = Native.DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, Native.DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int));
	}

	/// <summary>AppsUseLightTheme is 0 for dark; a missing value is Windows's default, light.</summary>
	private static bool SystemIsDark()
	{
		using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(PersonalizeKey);
		return key?.GetValue("AppsUseLightTheme") is 0;
	}

	private static SolidColorBrush Paint(string colour)
	{
		var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colour));
		// Frozen brushes can be shared and read from any thread.
		brush.Freeze();
		return brush;
	}

	/// <summary>A flat, rounded button; the system template would stay light on a dark panel.</summary>
	private static Style ButtonStyle(Brush background, Brush foreground, Brush hover, double hoverOpacity = 1)
	{
		var chrome = new FrameworkElementFactory(typeof(Border));
		chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
		chrome.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
		chrome.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
		var content = new FrameworkElementFactory(typeof(ContentPresenter));
		content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
		content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
		chrome.AppendChild(content);

		var hovered = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
		hovered.Setters.Add(new Setter(Control.BackgroundProperty, hover));
		hovered.Setters.Add(new Setter(UIElement.OpacityProperty, hoverOpacity));
		var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
		disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
		return new Style(typeof(Button))
		{
			Setters =
			{
				new Setter(Control.BackgroundProperty, background),
				new Setter(Control.ForegroundProperty, foreground),
				new Setter(Control.PaddingProperty, new Thickness(12, 5, 12, 5)),
				new Setter(Control.CursorProperty, System.Windows.Input.Cursors.Hand),
				new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = chrome }),
			},
			Triggers = { hovered, disabled },
		};
	}

	private static BitmapSource Placeholder()
	{
		var image = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[4], 4);
		image.Freeze();
		return image;
	}
}
