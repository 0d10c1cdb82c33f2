// Stands in for the Godot engine's executable: `godot [--path DIR] [-- user args]`. With --path,
// DIR/project.godot is the project and feature "editor" is on; without it, res:// is this
// program's folder and "editor" is off, as in an exported build. Main (there is no main scene) is
// created, anchored to fill the window as a scene's root control would be, and put under the root
// window; then frames run on this thread, about 60 a second, with a SynchronizationContext pumped
// by the frame loop, until Main quits. Standard input takes one command a line (see Run below).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using Godot;

var split = Array.IndexOf(args, "--");
var engineArgs = split < 0 ? args : args[..split];
OS.UserArgs = split < 0 ? [] : args[(split + 1)..];
var pathAt = Array.IndexOf(engineArgs, "--path");
OS.Editor = pathAt >= 0 && pathAt + 1 < engineArgs.Length;
ProjectSettings.ResPath = OS.Editor ? Path.GetFullPath(engineArgs[pathAt + 1]) : AppContext.BaseDirectory;
if (ProjectSettings.Project.Load("res://project.godot") != Error.Ok)
{
	GD.PushError($"Couldn't load project data at path \"{ProjectSettings.ResPath}\".");
	return 1;
}
var projectName = ProjectSettings.GetSetting("application/config/name", "[unnamed project]").AsString();
ProjectSettings.UserPath = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".local/share/godot/app_userdata", projectName);
Directory.CreateDirectory(ProjectSettings.UserPath);

var tree = new SceneTree(
	new(ProjectSettings.GetSetting("display/window/size/viewport_width", 1152).AsInt64(), ProjectSettings.GetSetting("display/window/size/viewport_height", 648).AsInt64()),
	(bool)ProjectSettings.GetSetting("display/window/size/borderless"));
var context = new FrameContext();
SynchronizationContext.SetSynchronizationContext(context);
var main = new Main { Name = "Main" };
main.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
SceneTree.Guard(() => tree.Root.AddChild(main));

var commands = new ConcurrentQueue<string>();
new Thread(() =>
{
	for (string? line; (line = Console.ReadLine()) != null;) commands.Enqueue(line);
}) { IsBackground = true }.Start();
(string Name, string Text, double Seconds, DateTime Deadline)? until = null;

var clock = Stopwatch.StartNew();
var last = clock.Elapsed;
while (tree.ExitCode == null)
{
	var start = clock.Elapsed;
	context.Pump();
	tree.Iterate((start - last).TotalSeconds);
	last = start;
	if (until is (var untilName, var untilText, var seconds, var deadline))
	{
		if (TextOf(Find(untilName)) is { } text && text.Contains(untilText, StringComparison.Ordinal)) until = null;
		else if (DateTime.UtcNow > deadline)
		{
			Console.WriteLine($"until {untilName}: timed out after {seconds} s waiting for \"{untilText}\"");
			until = null;
		}
	}
	else if (commands.TryDequeue(out var line)) SceneTree.Guard(() => Run(line));
	var rest = TimeSpan.FromSeconds(1 / 60.0) - (clock.Elapsed - start);
	if (rest > TimeSpan.Zero) Thread.Sleep(rest);
}
SceneTree.Guard(tree.Root.PropagateExitTree);
return tree.ExitCode.Value;

// Commands: type NAME TEXT, submit NAME, press NAME (a control that is no button gets a left
// click as GuiInput), select NAME INDEX, key KEY, close, show, until NAME TEXT [SECONDS]. NAME is a
// node name anywhere in the tree; a control not visible in the tree takes no input.
void Run(string line)
{
	var words = line.Split(' ', 3);
	var (verb, target, rest) = (words[0], words.ElementAtOrDefault(1) ?? "", words.ElementAtOrDefault(2) ?? "");
	switch (verb)
	{
		case "": return;
		case "close":
			tree.Root.RequestClose();
			if (tree.AutoAcceptQuit) tree.Quit();
			return;
		case "show":
			foreach (var control in tree.Root.Descendants().OfType<Control>().Where(control => control.IsVisibleInTree()))
				Console.WriteLine($"{control.Name} {control.GetType().Name}"
					+ (TextOf(control) is { } text ? $" \"{(control is LineEdit { Secret: true } ? new string('•', text.Length) : text.Replace("\n", "\\n"))}\"" : "")
					+ (control is BaseButton { Disabled: true } or LineEdit { Editable: false } ? " disabled" : "")
					+ (control == tree.Root.GuiGetFocusOwner() ? " focused" : ""));
			return;
		case "key":
			if (Enum.TryParse<Key>(target, out var key)) tree.UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = key });
			else Console.Error.WriteLine($"{line}: no key named \"{target}\"");
			return;
		case "until":
			var seconds = 30.0;
			if (rest.LastIndexOf(' ') is var space and > 0 && double.TryParse(rest[(space + 1)..], CultureInfo.InvariantCulture, out var given))
				(rest, seconds) = (rest[..space], given);
			until = (target, rest, seconds, DateTime.UtcNow.AddSeconds(seconds));
			return;
	}
	if (verb is not ("type" or "submit" or "press" or "select"))
		Console.Error.WriteLine($"{line}: unknown command");
	else if (Find(target) is not { } found)
		Console.Error.WriteLine($"{line}: no control named \"{target}\"");
	else if (!found.IsVisibleInTree())
		Console.Error.WriteLine($"{line}: {target} is not visible");
	else if (verb == "type" && found is LineEdit edit)
	{
		edit.GrabFocus();
		if (edit.Editable) edit.Text = edit.MaxLength > 0 && rest.Length > edit.MaxLength ? rest[..edit.MaxLength] : rest;
	}
	else if (verb == "submit" && found is LineEdit submitted) submitted.Submit();
	else if (verb == "select" && found is OptionButton option && int.TryParse(rest, out var index) && index >= 0 && index < option.ItemCount)
	{
		if (!option.Disabled) option.Choose(index);
	}
	else if (verb == "press" && found is BaseButton button)
	{
		if (button.Disabled) return;
		button.GrabFocus();
		button.Click();
	}
	else if (verb == "press") found.Input(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
	else Console.Error.WriteLine($"{line}: not a command for a {found.GetType().Name}");
}

Control? Find(string name) => tree.Root.Descendants().OfType<Control>().FirstOrDefault(control => control.Name == name);

static string? TextOf(Control? control) => control switch
{
	Label label => label.Text,
	Button button => button.Text,
	LinkButton link => link.Text,
	LineEdit edit => edit.Text,
	_ => null
};

/// <summary>Godot's main-thread context: what is posted to it runs on the frame loop.</summary>
sealed class FrameContext : SynchronizationContext
{
	readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _posted = new();

	public override void Post(SendOrPostCallback d, object? state) => _posted.Enqueue((d, state));
	public override SynchronizationContext CreateCopy() => this;

	public void Pump()
	{
		for (var count = _posted.Count; count > 0 && _posted.TryDequeue(out var work); count--)
			SceneTree.Guard(() => work.Callback(work.State));
	}
}
