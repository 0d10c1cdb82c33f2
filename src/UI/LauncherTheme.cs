/*
 * Builds the launcher's Godot theme plus helpers for single controls. Create sets defaults shared
 * by every Label, Button and LineEdit, while Label, PaperPanel and Secondary add per-control
 * overrides on top, all drawn with the flat boxes that Box makes.
 */
using Godot;

namespace Alsanor.Launcher.UI;

/// <summary>The launcher's look in its plainest form: flat style boxes, colours and font sizes, no font files.</summary>
public static class LauncherTheme
{
	public static readonly Color Error = new("b3261e");
	public static readonly Color Muted = new("6b5d4f");
	public static readonly Color Gold = new("c9a227");
	public static readonly Color Cream = new("f4ead5");
	public static readonly Color Border = new("a89276");
	static readonly Color Ink = new("2b2118");
	static readonly Color Wine = new("7a2145");

	public static Theme Create()
	{
		var theme = new Theme { DefaultFontSize = 15 };
		theme.SetColor("font_color", "Label", Ink);
		// Fill and border share the wine colour, so a normal Button shows no separate outline.
		theme.SetStylebox("normal", "Button", Box(Wine, Wine, 1, 4));
		theme.SetStylebox("normal", "LineEdit", Box(Cream, Border, 1, 4));
		// DisplayLabel is based on Label, so it inherits Label's ink colour until given entries of
		// its own.
		theme.SetTypeVariation("DisplayLabel", "Label");
		return theme;
	}

	public static Label Label(string text, int size, Color? color = null)
	{
		var label = new Label { Text = text };
		label.AddThemeFontSizeOverride("font_size", size);
		if (color is { } fontColor) label.AddThemeColorOverride("font_color", fontColor);
		return label;
	}

	public static StyleBoxFlat PaperPanel() => Box(new Color("efe4cc"), Border, 1, 6);

	/// <summary>
	/// Transparent fill with a Border outline; padding sets only the left and right content
	/// margins.
	/// </summary>
	public static void Secondary(Button button, int padding)
	{
		var box = Box(Colors.Transparent, Border, 1, 4);
		box.ContentMarginLeft = box.ContentMarginRight = padding;
		button.AddThemeStyleboxOverride("normal", box);
		button.AddThemeColorOverride("font_color", Ink);
	}

	public static StyleBoxFlat Box(Color background, Color border, int borderWidth, int radius)
	{
		var box = new StyleBoxFlat { BgColor = background, BorderColor = border };
		box.SetBorderWidthAll(borderWidth);
		box.SetCornerRadiusAll(radius);
		return box;
	}
}
