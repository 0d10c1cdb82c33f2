// Stands in for Godot's scene tree: Node, SceneTree (the frame: layout, process_frame, _Process,
// timers), Viewport and Window (focus, input handled; window requests are printed, as there is
// no window), CanvasItem visibility, and the controls the launcher builds.
namespace Godot;

public class Node : GodotObject
{
	static int _serial;
	readonly List<Node> _children = [];
	Node? _parent;
	bool _ready;
	internal SceneTree? RootOf;

	public string Name { get; set; } = "";

	public virtual void _Ready() { }
	public virtual void _Process(double delta) { }
	public virtual void _UnhandledKeyInput(InputEvent @event) { }
	public virtual void _ExitTree() { }

	public void AddChild(Node node)
	{
		if (node.Name.Length == 0) node.Name = $"@{node.GetType().Name}@{++_serial}";
		node._parent = this;
		_children.Add(node);
		if (IsInsideTree()) node.PropagateReady();
	}

	public void MoveChild(Node childNode, int toIndex)
	{
		_children.Remove(childNode);
		_children.Insert(toIndex, childNode);
	}

	public int GetChildCount() => _children.Count;
	public Node? GetParent() => _parent;
	public T GetParent<T>() where T : class => (T)(object)_parent!;
	public bool IsInsideTree() => GetTree() != null;
	public SceneTree GetTree() => _parent != null ? _parent.GetTree() : RootOf!;
	public Viewport GetViewport() => this as Viewport ?? _parent?.GetViewport()!;
	public Window GetWindow() => this as Window ?? _parent?.GetWindow()!;

	internal IReadOnlyList<Node> Children => _children;

	/// <summary>Depth first, in tree order, over a copy so the tree may change meanwhile.</summary>
	internal IEnumerable<Node> Descendants() => _children.ToArray().SelectMany(child => child.Descendants().Prepend(child));

	internal void PropagateReady()
	{
		foreach (var child in _children.ToArray()) child.PropagateReady();
		if (_ready) return;
		_ready = true;
		_Ready();
	}

	internal void PropagateExitTree()
	{
		foreach (var child in _children.AsEnumerable().Reverse().ToArray()) child.PropagateExitTree();
		_ExitTree();
	}
}

public class SceneTree : GodotObject
{
	public static class SignalName
	{
		public static readonly string ProcessFrame = "process_frame";
	}

	internal static readonly List<Action> NextFrame = [];
	readonly List<SceneTreeTimer> _timers = [];

	internal SceneTree(Vector2 size, bool borderless) => Root = new Window(size, borderless) { Name = "root", RootOf = this };

	public event Action? ProcessFrame;
	public Window Root { get; }
	public bool AutoAcceptQuit { get; set; } = true;
	internal int? ExitCode { get; private set; }

	public void Quit(int exitCode = 0) => ExitCode = exitCode;

	public SceneTreeTimer CreateTimer(double timeSec)
	{
		var timer = new SceneTreeTimer { TimeLeft = timeSec };
		_timers.Add(timer);
		return timer;
	}

	/// <summary>One frame: layout, process_frame and the code awaiting a signal, _Process, timers.</summary>
	internal void Iterate(double delta)
	{
		Guard(Root.Layout);
		var resumed = NextFrame.ToArray();
		NextFrame.Clear();
		Guard(() => ProcessFrame?.Invoke());
		foreach (var continuation in resumed) Guard(continuation);
		foreach (var node in Root.Descendants()) Guard(() => node._Process(delta));
		foreach (var timer in _timers.ToArray())
		{
			if ((timer.TimeLeft -= delta) > 0) continue;
			_timers.Remove(timer);
			Guard(timer.Fire);
		}
	}

	/// <summary>Last child first, until one sets the input as handled.</summary>
	internal void UnhandledKeyInput(InputEvent input)
	{
		Root.InputHandled = false;
		foreach (var node in Root.Descendants().Reverse())
		{
			Guard(() => node._UnhandledKeyInput(input));
			if (Root.InputHandled) return;
		}
	}

	/// <summary>An exception in the launcher's code is reported and the engine goes on, as in Godot.</summary>
	internal static void Guard(Action work)
	{
		try { work(); }
		catch (Exception exception) { GD.PushError(exception.ToString()); }
	}
}

public class SceneTreeTimer : RefCounted
{
	public event Action? Timeout;
	public double TimeLeft { get; set; }
	internal void Fire() => Timeout?.Invoke();
}

public class Viewport : Node
{
	Control? _focus;
	internal bool InputHandled;

	public Control GuiGetFocusOwner() => _focus!;
	public void SetInputAsHandled() => InputHandled = true;
	/// <summary>
	/// A new, empty texture on each call, unlike Godot, which returns the viewport's own render
	/// texture.
	/// </summary>
	public ViewportTexture GetTexture() => new();

	internal void Focus(Control control) => _focus = control;

	/// <summary>A control that leaves the visible tree loses the focus, as in Godot.</summary>
	internal void ReleaseFocusWithin(Control hidden)
	{
		for (Node? node = _focus; node != null; node = node.GetParent())
			if (node == hidden) _focus = null;
	}
}

public class Window : Viewport
{
	bool _borderless;
	ModeEnum _mode;

	public enum ModeEnum { Windowed, Minimized, Maximized, Fullscreen, ExclusiveFullscreen }

	internal Window(Vector2 size = default, bool borderless = false) => (Size, _borderless) = (size, borderless);

	public event Action? CloseRequested;
	internal Vector2 Size { get; }
	public bool Visible { get; set; } = true;

	public bool Borderless
	{
		get => _borderless;
		set { _borderless = value; Ask(value ? "borderless" : "not borderless"); }
	}

	public ModeEnum Mode
	{
		get => _mode;
		set { _mode = value; Ask($"mode {value}"); }
	}

	public void Show()
	{
		Visible = true;
		Ask("show");
	}

	public void Hide() => Visible = false;
	public void StartDrag() => Ask("start drag");
	public void StartResize(DisplayServer.WindowResizeEdge edge) => Ask($"start resize {edge}");

	internal void RequestClose() => CloseRequested?.Invoke();

	internal void Layout()
	{
		foreach (var control in Children.OfType<Control>())
		{
			control.PlaceIn(Size);
			control.Layout();
		}
	}

	static void Ask(string what) => Console.WriteLine("Window: " + what);
}

/// <summary>
/// Holds no items, since an OptionButton keeps its entries itself, whereas in Godot they live in
/// this popup.
/// </summary>
public class PopupMenu : Window { }

public class CanvasItem : Node
{
	bool _visible = true;

	public Material? Material { get; set; }

	public bool Visible
	{
		get => _visible;
		set
		{
			_visible = value;
			if (!value && this is Control control) GetViewport()?.ReleaseFocusWithin(control);
		}
	}

	public void Show() => Visible = true;
	public void Hide() => Visible = false;
	public bool IsVisibleInTree() => _visible && (GetParent() is not CanvasItem parent || parent.IsVisibleInTree());
}
