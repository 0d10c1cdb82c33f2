// Stands in for Godot's Control and the controls and containers the launcher builds, with a
// simple layout run every frame: anchors and offsets; box, margin, center and panel containers;
// minimum sizes from CustomMinimumSize and from text, at 0.6 x font size a character and 1.4 x
// font size a line (autowrapped labels take no minimum width). Style box margins are ignored.
namespace Godot;

public class Control : CanvasItem
{
	readonly Dictionary<string, object> _overrides = [];

	public enum LayoutPreset { BottomRight = 3, BottomWide = 12, FullRect = 15 }
	[Flags] public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }
	public enum MouseFilterEnum { Stop, Pass, Ignore }
	public enum CursorShape { Arrow = 0, PointingHand = 2, Fdiagsize = 12 }

	public event Action<InputEvent>? GuiInput;
	public event Action? Resized;

	public Theme? Theme { get; set; }
	public string ThemeTypeVariation { get; set; } = "";
	public string TooltipText { get; set; } = "";
	public MouseFilterEnum MouseFilter { get; set; }
	public CursorShape MouseDefaultCursorShape { get; set; }
	public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
	public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
	public Vector2 CustomMinimumSize { get; set; }
	public float AnchorLeft { get; set; }
	public float AnchorTop { get; set; }
	public float AnchorRight { get; set; }
	public float AnchorBottom { get; set; }
	public float OffsetLeft { get; set; }
	public float OffsetTop { get; set; }
	public float OffsetRight { get; set; }
	public float OffsetBottom { get; set; }
	public Vector2 Position { get; private set; }
	public Vector2 Size { get; private set; }

	/// <summary>
	/// Color and stylebox overrides are only stored here, and nothing reads them because nothing is
	/// drawn, whereas Godot draws the control with them; constant and font size overrides are read
	/// back by Constant and FontSize.
	/// </summary>
	public void AddThemeConstantOverride(string name, int constant) => _overrides["constant/" + name] = constant;
	public void AddThemeFontSizeOverride(string name, int fontSize) => _overrides["font_size/" + name] = fontSize;
	public void AddThemeColorOverride(string name, Color color) => _overrides["color/" + name] = color;
	public void AddThemeStyleboxOverride(string name, StyleBox stylebox) => _overrides["stylebox/" + name] = stylebox;

	public void GrabFocus()
	{
		if (IsInsideTree()) GetViewport().Focus(this);
	}

	public void AcceptEvent() => GetViewport().SetInputAsHandled();
	public Rect2 GetGlobalRect() => new(GlobalPosition, Size);

	/// <summary>
	/// Only BottomRight, BottomWide and FullRect are modelled, and any other preset value gets
	/// BottomWide's anchors and offsets here, unlike Godot, which handles every preset. Offsets
	/// come from the minimum size at call time, so for BottomRight a 100 x 30 minimum gives
	/// OffsetLeft -100 and OffsetTop -30.
	/// </summary>
	public void SetAnchorsAndOffsetsPreset(LayoutPreset preset)
	{
		var minimum = GetCombinedMinimumSize();
		AnchorLeft = preset == LayoutPreset.BottomRight ? 1 : 0;
		AnchorTop = preset == LayoutPreset.FullRect ? 0 : 1;
		AnchorRight = AnchorBottom = 1;
		OffsetLeft = preset == LayoutPreset.BottomRight ? -minimum.X : 0;
		OffsetTop = preset == LayoutPreset.FullRect ? 0 : -minimum.Y;
		OffsetRight = OffsetBottom = 0;
	}

	public Vector2 GetCombinedMinimumSize()
	{
		var own = MinimumSize();
		return new(Math.Max(own.X, CustomMinimumSize.X), Math.Max(own.Y, CustomMinimumSize.Y));
	}

	Vector2 GlobalPosition => GetParent() is Control parent ? parent.GlobalPosition + Position : Position;

	internal virtual Vector2 MinimumSize() => default;

	internal int Constant(string name, int fallback) => _overrides.TryGetValue("constant/" + name, out var value) ? (int)value : fallback;

	/// <summary>The font_size override, else the default font size of the nearest theme, else Godot's 16.</summary>
	int FontSize()
	{
		if (_overrides.TryGetValue("font_size/font_size", out var size)) return (int)size;
		for (Node? node = this; node != null; node = node.GetParent())
			if (node is Control { Theme.DefaultFontSize: > 0 and var themeSize }) return themeSize;
		return 16;
	}

	/// <summary>Wrapped text takes no width and as many lines as the current width needs.</summary>
	internal Vector2 Measure(string text, bool wrap = false)
	{
		var size = FontSize();
		var lines = text.Split('\n');
		var lineCount = wrap && Size.X > 0 ? lines.Sum(line => Math.Max(1, (int)Math.Ceiling(line.Length * 0.6f * size / Size.X))) : lines.Length;
		return new(wrap ? 0 : lines.Max(line => line.Length) * 0.6f * size, lineCount * 1.4f * size);
	}

	internal void Input(InputEvent input) => GuiInput?.Invoke(input);

	/// <summary>Sets the rectangle, grown to the minimum size; emits Resized when the size changed.</summary>
	internal void SetRect(Vector2 position, Vector2 size)
	{
		var minimum = GetCombinedMinimumSize();
		var old = Size;
		Position = position;
		Size = new(Math.Max(size.X, minimum.X), Math.Max(size.Y, minimum.Y));
		if (Size != old) Resized?.Invoke();
	}

	internal void PlaceIn(Vector2 parent)
	{
		var topLeft = new Vector2(AnchorLeft * parent.X + OffsetLeft, AnchorTop * parent.Y + OffsetTop);
		SetRect(topLeft, new(AnchorRight * parent.X + OffsetRight - topLeft.X, AnchorBottom * parent.Y + OffsetBottom - topLeft.Y));
	}

	internal void Layout()
	{
		SortChildren();
		foreach (var child in Children.OfType<Control>()) child.Layout();
	}

	internal virtual void SortChildren()
	{
		foreach (var child in Children.OfType<Control>()) child.PlaceIn(Size);
	}
}

/// <summary>Panel container too: its children fill it (style box margins ignored).</summary>
public class Container : Control
{
	internal IEnumerable<Control> Shown => Children.OfType<Control>().Where(child => child.Visible);

	internal override Vector2 MinimumSize() => Shown.Select(child => child.GetCombinedMinimumSize())
		.Aggregate(default(Vector2), (largest, size) => new(Math.Max(largest.X, size.X), Math.Max(largest.Y, size.Y)));

	internal override void SortChildren()
	{
		foreach (var child in Shown) Fit(child, new(default, Size));
	}

	/// <summary>Godot's fit_child_in_rect: a child without Fill takes its minimum size, at the start, centre or end.</summary>
	internal static void Fit(Control child, Rect2 rect)
	{
		var minimum = child.GetCombinedMinimumSize();
		var (x, width) = Span(child.SizeFlagsHorizontal, rect.Position.X, rect.Size.X, minimum.X);
		var (y, height) = Span(child.SizeFlagsVertical, rect.Position.Y, rect.Size.Y, minimum.Y);
		child.SetRect(new(x, y), new(width, height));
	}

	static (float, float) Span(SizeFlags flags, float start, float room, float need) =>
		flags.HasFlag(SizeFlags.Fill) ? (start, room)
		: (start + (flags.HasFlag(SizeFlags.ShrinkEnd) ? room - need : flags.HasFlag(SizeFlags.ShrinkCenter) ? MathF.Floor((room - need) / 2) : 0), need);
}

public class PanelContainer : Container { }

public class CenterContainer : Container
{
	internal override void SortChildren()
	{
		foreach (var child in Shown)
		{
			var minimum = child.GetCombinedMinimumSize();
			child.SetRect(new(MathF.Floor((Size.X - minimum.X) / 2), MathF.Floor((Size.Y - minimum.Y) / 2)), minimum);
		}
	}
}

public class MarginContainer : Container
{
	internal override Vector2 MinimumSize()
	{
		var inner = base.MinimumSize();
		return new(inner.X + Constant("margin_left", 0) + Constant("margin_right", 0), inner.Y + Constant("margin_top", 0) + Constant("margin_bottom", 0));
	}

	internal override void SortChildren()
	{
		var (left, top) = (Constant("margin_left", 0), Constant("margin_top", 0));
		var size = new Vector2(Size.X - left - Constant("margin_right", 0), Size.Y - top - Constant("margin_bottom", 0));
		foreach (var child in Shown) Fit(child, new(new(left, top), size));
	}
}

public class BoxContainer(bool vertical) : Container
{
	int Separation => Constant("separation", 4);
	float Along(Vector2 size) => vertical ? size.Y : size.X;
	float Across(Vector2 size) => vertical ? size.X : size.Y;
	Vector2 Make(float along, float across) => vertical ? new(across, along) : new(along, across);

	internal override Vector2 MinimumSize()
	{
		var sizes = Shown.Select(child => child.GetCombinedMinimumSize()).ToList();
		return Make(sizes.Sum(Along) + Separation * Math.Max(0, sizes.Count - 1), sizes.Select(Across).DefaultIfEmpty(0).Max());
	}

	/// <summary>Godot's resort: the room beyond the others' minimums goes to the expanding children in
	/// equal parts; one whose minimum is larger than its part keeps its minimum instead.</summary>
	internal override void SortChildren()
	{
		var children = Shown.ToList();
		var sizes = children.Select(child => Along(child.GetCombinedMinimumSize())).ToArray();
		var open = Enumerable.Range(0, children.Count)
			.Where(index => (vertical ? children[index].SizeFlagsVertical : children[index].SizeFlagsHorizontal).HasFlag(SizeFlags.Expand)).ToList();
		var room = Along(Size) - Separation * Math.Max(0, children.Count - 1) - sizes.Where((_, index) => !open.Contains(index)).Sum();
		while (open.Count > 0)
		{
			var share = room / open.Count;
			var larger = open.FindIndex(index => sizes[index] > share);
			if (larger < 0)
			{
				foreach (var index in open) sizes[index] = share;
				break;
			}
			room -= sizes[open[larger]];
			open.RemoveAt(larger);
		}
		float at = 0;
		for (var index = 0; index < children.Count; index++)
		{
			Fit(children[index], new(Make(at, 0), Make(sizes[index], Across(Size))));
			at += sizes[index] + Separation;
		}
	}
}

public class VBoxContainer() : BoxContainer(true);

public class HBoxContainer() : BoxContainer(false);

public class ColorRect : Control
{
	public Color Color { get; set; } = new(1, 1, 1);
}

public class Label : Control
{
	public string Text { get; set; } = "";
	public HorizontalAlignment HorizontalAlignment { get; set; }
	public TextServer.AutowrapMode AutowrapMode { get; set; }
	internal override Vector2 MinimumSize() => Measure(Text, AutowrapMode != TextServer.AutowrapMode.Off);
}

public class LineEdit : Control
{
	public event Action<string>? TextSubmitted;
	public string Text { get; set; } = "";
	public string PlaceholderText { get; set; } = "";
	public bool Secret { get; set; }
	public bool Editable { get; set; } = true;
	public int MaxLength { get; set; }
	public void Clear() => Text = "";
	internal void Submit() => TextSubmitted?.Invoke(Text);
	internal override Vector2 MinimumSize() => Measure("0000");
}

public class BaseButton : Control
{
	public event Action? Pressed;
	public event Action<bool>? Toggled;
	public bool Disabled { get; set; }
	public bool ToggleMode { get; set; }
	public bool ButtonPressed { get; private set; }
	public void SetPressedNoSignal(bool pressed) => ButtonPressed = pressed;

	/// <summary>A click: a toggle button flips and emits Toggled, then Pressed; a disabled one ignores it.</summary>
	internal void Click()
	{
		if (Disabled) return;
		if (ToggleMode)
		{
			ButtonPressed = !ButtonPressed;
			Toggled?.Invoke(ButtonPressed);
		}
		Pressed?.Invoke();
	}
}

public class Button : BaseButton
{
	public string Text { get; set; } = "";
	public bool Flat { get; set; }
	internal override Vector2 MinimumSize() => Measure(Text);
}

public class CheckBox : Button
{
	public CheckBox() => ToggleMode = true;
}

public class LinkButton : BaseButton
{
	public enum UnderlineMode { Always, OnHover, Never }
	public string Text { get; set; } = "";
	public UnderlineMode Underline { get; set; }
	internal override Vector2 MinimumSize() => Measure(Text);
}

public class OptionButton : Button
{
	readonly List<string> _items = [];
	readonly PopupMenu _popup = new();

	public event Action<long>? ItemSelected;
	internal int ItemCount => _items.Count;

	/// <summary>The first item added is selected, as in Godot.</summary>
	public void AddItem(string label, int id = -1)
	{
		// The id argument is dropped here, unlike Godot, which stores it with the item;
		// ItemSelected still reports the index, as in Godot.
		_items.Add(label);
		if (_items.Count == 1) Select(0);
	}

	public void Select(int idx) => Text = _items[idx];
	public PopupMenu GetPopup() => _popup;

	internal void Choose(int index)
	{
		Select(index);
		ItemSelected?.Invoke(index);
	}

	/// <summary>
	/// Sized by the longest label's text only, whereas Godot also leaves room for the arrow icon.
	/// </summary>
	internal override Vector2 MinimumSize() => Measure(_items.MaxBy(item => item.Length) ?? "");
}

public class Range : Control
{
	public double MaxValue { get; set; } = 100;
	public double Step { get; set; } = 0.01;
	/// <summary>
	/// Value is stored as given, with no clamping to MaxValue and no rounding to Step, unlike
	/// Godot's Range, which does both.
	/// </summary>
	public double Value { get; set; }
}

public class ProgressBar : Range
{
	public bool ShowPercentage { get; set; } = true;
	public bool Indeterminate { get; set; }
	internal override Vector2 MinimumSize() => ShowPercentage ? Measure("100%") : default;
}
