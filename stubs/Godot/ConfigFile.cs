// Stands in for Godot's ConfigFile: sections of key=value pairs kept in order, in Godot's text
// format ("[section]", a blank line, then key=value lines; strings quoted with \ and " escaped,
// integers, floats, true, false, null). Other values (PackedStringArray(...) and the like) are
// kept as their text. Paths may be res:// or user://.
using System.Globalization;
using System.Text;

namespace Godot;

public class ConfigFile : RefCounted
{
	readonly OrderedDictionary<string, OrderedDictionary<string, Variant>> _sections = [];

	public void SetValue(string section, string key, Variant value)
	{
		if (!_sections.TryGetValue(section, out var keys)) _sections.Add(section, keys = []);
		keys[key] = value;
	}

	/// <summary>
	/// A missing section or key quietly gives the default here, whereas Godot's GetValue also
	/// reports an error when no default is given.
	/// </summary>
	public Variant GetValue(string section, string key, Variant @default = default) =>
		_sections.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var value) ? value : @default;

	public bool HasSectionKey(string section, string key) => _sections.TryGetValue(section, out var keys) && keys.ContainsKey(key);

	public void EraseSectionKey(string section, string key)
	{
		if (!_sections.TryGetValue(section, out var keys)) return;
		keys.Remove(key);
		if (keys.Count == 0) _sections.Remove(section);
	}

	public Error Load(string path)
	{
		path = ProjectSettings.GlobalizePath(path);
		if (!File.Exists(path)) return Error.FileNotFound;
		try { return Parse(File.ReadAllText(path)); }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return Error.FileCantOpen; }
	}

	public Error Save(string path)
	{
		try { File.WriteAllText(ProjectSettings.GlobalizePath(path), EncodeToText()); }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return Error.FileCantOpen; }
		return Error.Ok;
	}

	public string EncodeToText()
	{
		var text = new StringBuilder();
		foreach (var (section, keys) in _sections)
		{
			if (text.Length > 0) text.Append('\n');
			if (section.Length > 0) text.Append($"[{section}]\n\n");
			foreach (var (key, value) in keys) text.Append($"{key}={Encode(value)}\n");
		}
		return text.ToString();
	}

	public Error Parse(string data)
	{
		var section = "";
		for (var at = 0; ; at++)
		{
			while (at < data.Length && char.IsWhiteSpace(data[at])) at++;
			if (at >= data.Length) return Error.Ok;
			var lineEnd = data.IndexOf('\n', at) is var end and >= 0 ? end : data.Length;
			if (data[at] == ';') at = lineEnd;
			else if (data[at] == '[')
			{
				var close = data.IndexOf(']', at);
				if (close < 0 || close > lineEnd) return Error.ParseError;
				section = data[(at + 1)..close];
				at = close;
			}
			else
			{
				var equals = data.IndexOf('=', at);
				if (equals < 0 || equals > lineEnd) return Error.ParseError;
				var key = data[at..equals].Trim();
				at = equals + 1;
				while (at < data.Length && data[at] is ' ' or '\t') at++;
				if (at < data.Length && data[at] == '"')
				{
					var value = new StringBuilder();
					for (at++; at < data.Length && data[at] != '"'; at++)
					{
						if (data[at] == '\\' && at + 1 < data.Length)
							value.Append(data[++at] switch { 'n' => '\n', 't' => '\t', 'r' => '\r', var other => other });
						else value.Append(data[at]);
					}
					if (at >= data.Length) return Error.ParseError;
					SetValue(section, key, value.ToString());
				}
				else
				{
					SetValue(section, key, Decode(data[at..lineEnd].Trim()));
					at = lineEnd;
				}
			}
		}
	}

	static Variant Decode(string text) =>
		text is "true" or "false" ? new Variant(Variant.Type.Bool, text == "true")
		: text == "null" ? default
		: long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var integer) ? integer
		: double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? new Variant(Variant.Type.Float, number)
		: text;

	static string Encode(Variant value) => value.Obj switch
	{
		null => "null",
		string text => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
		double number when number % 1 == 0 => number.ToString("0.0", CultureInfo.InvariantCulture),
		_ => value.AsString()
	};
}
