// Stands in for GodotSharp's core types: GodotObject and its signal awaiter, Variant, Error, the
// math types, the resources the launcher makes (nothing is drawn, so they only hold what is read
// back), input events, and the singletons GD, OS, ProjectSettings, DisplayServer, RenderingServer.
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Godot;

public enum Error { Ok = 0, Failed = 1, Unavailable = 2, FileNotFound = 7, FileCantOpen = 12, ParseError = 43 }

public enum HorizontalAlignment { Left, Center, Right, Fill }

public enum Key : long { Escape = 4194305 }

public enum MouseButton : long { Left = 1 }

public class GodotObject : IDisposable
{
	bool _disposed;

	public static bool IsInstanceValid(GodotObject? instance) => instance != null && !instance._disposed;

	/// <summary>Whatever the signal, the awaiting code resumes on the next frame.</summary>
	public SignalAwaiter ToSignal(GodotObject source, string signal) => new();

	public void Dispose()
	{
		_disposed = true;
		GC.SuppressFinalize(this);
	}
}

public sealed class SignalAwaiter : INotifyCompletion
{
	public SignalAwaiter GetAwaiter() => this;
	public bool IsCompleted => false;
	public void OnCompleted(Action continuation) => SceneTree.NextFrame.Add(continuation);
	public void GetResult() { }
}

public class RefCounted : GodotObject { }

public class Resource : RefCounted
{
	public string ResourcePath { get; set; } = "";
}

public readonly struct Variant
{
	public enum Type { Nil, Bool, Int, Float, String, Vector2, Object = 24 }

	internal Variant(Type type, object? value) => (VariantType, Obj) = (type, value);

	public Type VariantType { get; }
	internal object? Obj { get; }

	public string AsString() => Obj switch
	{
		null => "<null>",
		bool flag => flag ? "true" : "false",
		IFormattable value => value.ToString(null, CultureInfo.InvariantCulture),
		var value => value.ToString() ?? ""
	};

	public long AsInt64() => Obj switch
	{
		long number => number,
		double number => (long)number,
		bool flag => flag ? 1 : 0,
		string text => long.TryParse(text, CultureInfo.InvariantCulture, out var number) ? number : 0,
		_ => 0
	};

	public static implicit operator Variant(string from) => new(Type.String, from);
	public static implicit operator Variant(long from) => new(Type.Int, from);
	public static implicit operator Variant(int from) => new(Type.Int, (long)from);
	public static implicit operator Variant(Vector2 from) => new(Type.Vector2, from);
	public static implicit operator Variant(GodotObject from) => new(Type.Object, from);
	public static explicit operator bool(Variant from) => from.Obj is bool flag ? flag : from.AsInt64() != 0;
}

public record struct Vector2(float X, float Y)
{
	public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
}

public record struct Rect2(Vector2 Position, Vector2 Size)
{
	public readonly Vector2 End => Position + Size;
}

public record struct Color(float R, float G, float B, float A = 1)
{
	/// <summary>From "rrggbb" or "rrggbbaa", with or without '#'.</summary>
	public Color(string code) : this(Channel(code, 0), Channel(code, 2), Channel(code, 4), Channel(code, 6)) { }

	static float Channel(string code, int at)
	{
		var hex = code.TrimStart('#');
		return hex.Length > at ? Convert.ToInt32(hex.Substring(at, 2), 16) / 255f : 1;
	}
}

public static class Colors
{
	public static Color Transparent => new(1, 1, 1, 0);
}

public class Theme : Resource
{
	public int DefaultFontSize { get; set; } = -1;
	/// <summary>
	/// These three setters keep nothing, so a theme here carries only DefaultFontSize, whereas
	/// Godot stores these entries and styles controls by them.
	/// </summary>
	public void SetColor(string name, string themeType, Color color) { }
	public void SetStylebox(string name, string themeType, StyleBox texture) { }
	public void SetTypeVariation(string themeType, string baseType) { }
}

public class StyleBox : Resource
{
	public float ContentMarginLeft { get; set; }
	public float ContentMarginRight { get; set; }
}

public class StyleBoxFlat : StyleBox
{
	public Color BgColor { get; set; }
	public Color BorderColor { get; set; }
	public void SetBorderWidthAll(int width) { }
	public void SetCornerRadiusAll(int radius) { }
}

public class Texture2D : Resource { }

public class ViewportTexture : Texture2D
{
	/// <summary>
	/// Gives a new, empty image, unlike Godot, which copies the viewport's rendered contents.
	/// </summary>
	public Image GetImage() => new();
}

public class Image : Resource
{
	/// <summary>Nothing is ever rendered, so there is nothing to save.</summary>
	public Error SavePng(string path) => Error.Unavailable;
}

public class Shader : Resource { }

public class Material : Resource { }

public class ShaderMaterial : Material
{
	public Shader? Shader { get; set; }
	public void SetShaderParameter(string param, Variant value) { }
}

public class InputEvent : Resource { }

public class InputEventKey : InputEvent
{
	public bool Pressed { get; set; }
	public bool Echo { get; set; }
	public Key Keycode { get; set; }
}

public class InputEventMouseButton : InputEvent
{
	public bool Pressed { get; set; }
	public MouseButton ButtonIndex { get; set; }
}

public class TextServer : RefCounted
{
	public enum AutowrapMode { Off, Arbitrary, Word, WordSmart }
}

public static class GD
{
	public static void Print(string what) => Console.WriteLine(what);
	public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
	public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);

	public static T? Load<T>(string path) where T : Resource, new()
	{
		// Only the file's existence is checked, and the result is a blank T carrying the path,
		// unlike Godot, which reads the resource's data.
		if (File.Exists(ProjectSettings.GlobalizePath(path))) return new T { ResourcePath = path };
		PushError($"Resource file not found: {path} (expected type: {typeof(T).Name})");
		return null;
	}
}

public static class OS
{
	internal static string[] UserArgs = [];
	internal static bool Editor;

	public static string[] GetCmdlineUserArgs() => UserArgs;
	/// <summary>
	/// Every tag other than "editor" gives false here, whereas Godot also reports platform and
	/// build tags.
	/// </summary>
	public static bool HasFeature(string tagName) => tagName == "editor" && Editor;
	public static string GetExecutablePath() => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "godot.exe" : "godot");

	public static Error ShellOpen(string uri)
	{
		// Only prints the URI and returns Ok, whereas Godot hands it to the system to open.
		Console.WriteLine("OS.ShellOpen: " + uri);
		return Error.Ok;
	}
}

public static class ProjectSettings
{
	internal static string ResPath = "", UserPath = "";
	internal static readonly ConfigFile Project = new();

	/// <summary>"section/key" as in project.godot; names without a section are read before the first one.</summary>
	public static Variant GetSetting(string name, Variant defaultValue = default)
	{
		var slash = name.IndexOf('/');
		return slash < 0 ? Project.GetValue("", name, defaultValue) : Project.GetValue(name[..slash], name[(slash + 1)..], defaultValue);
	}

	public static string GlobalizePath(string path) =>
		path.StartsWith("res://", StringComparison.Ordinal) ? Path.Combine(ResPath, path[6..])
		: path.StartsWith("user://", StringComparison.Ordinal) ? Path.Combine(UserPath, path[7..]) : path;
}

public static class DisplayServer
{
	public enum WindowResizeEdge { TopLeft, Top, TopRight, Left, Right, BottomLeft, Bottom, BottomRight }

	public static string GetName() => "headless";
}

public static class RenderingServer
{
	public static class SignalName
	{
		public static readonly string FramePostDraw = "frame_post_draw";
	}

	public static GodotObject Singleton { get; } = new();
}
