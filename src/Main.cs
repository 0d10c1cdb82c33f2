/*
 * Builds a borderless Godot launcher window entirely in code and signs the player in through one
 * of two paths. When launcher-config.json is found, StandaloneService is stepped through sign-in,
 * release check, download or update, and launch. In editor runs without that file, LauncherService
 * receives a LaunchRequest instead. Background work never changes nodes directly: it enqueues
 * closures on _updates, which _Process runs on the main thread. Each closure first checks that its
 * CancellationTokenSource is still _session or _launcherUpdate, so a superseded operation has no
 * effect. Status text is stored as a key plus arguments, so it can be re-rendered when the
 * language changes. A --smoke-test run performs self-checks and exits with code 0 or 1.
 */
using Godot;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text.Json;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Alsanor.Launcher;
using Alsanor.Launcher.UI;
using Microsoft.Win32;

public partial class Main : Control
{
	/// <summary>
	/// Work that may finish away from the main thread posts UI changes here, and _Process runs them
	/// in order. ConcurrentQueue allows enqueueing from any thread.
	/// </summary>
	private readonly ConcurrentQueue<Action> _updates = new();
	private readonly LauncherService _service = new();
	/// <summary>
	/// Maps each label made by LocalizedLabel to its text key, so RefreshLanguage can re-translate
	/// it. Add throws on a repeated label, but every label passed in is newly created.
	/// </summary>
	private readonly Dictionary<Label, string> _localizedLabels = [];
	private LineEdit _account;
	private LineEdit _password;
	private Button _submit;
	private Button _cancel;
	private Button _reveal;
	private CheckBox _remember;
	private Button _forget;
	private Label _status;
	private ProgressBar _launcherProgress;
	private LinkButton _website;
	private LinkButton _createAccount;
	private Button _settingsButton, _minimizeButton, _closeButton;
	private Control _settings;
	private PanelContainer _settingsPanel;
	private Button _settingsClose, _settingsDone;
	private Control _focusBeforeSettings;
	private OptionButton _languageOption;
	private Label _settingsNote, _buildLabel;
	/// <summary>
	/// Set only when the configuration has a display version, a build sequence and a 40-character
	/// revision. It stays null otherwise, which hides _buildLabel and skips the registry refresh
	/// and the "LauncherUpdated" status.
	/// </summary>
	private (string Version, long Sequence, string Commit)? _buildInfo;
	private string _language = "en";
	private bool _languageSaveFailed;
	/// <summary>
	/// The last status key and its arguments are kept so RefreshLanguage can re-format the status
	/// line in a newly chosen language. A null key means an empty status.
	/// </summary>
	private string _statusKey;
	private object[] _statusArguments = [];
	private bool _smoke;
	private LaunchTarget _target = LaunchTarget.Production;
	private const string PreferencesPath = "user://launcher.cfg";
	/// <summary>
	/// The running sign-in, launch, local-server or logout operation. While it is non-null, Submit
	/// refuses new work and Escape or close cancels it. Completion closures compare against it to
	/// detect that they were superseded.
	/// </summary>
	private CancellationTokenSource _session;
	/// <summary>
	/// The running self-update check; it is set and cleared only by CheckLauncherUpdateAsync.
	/// </summary>
	private CancellationTokenSource _launcherUpdate;
	/// <summary>
	/// _retryLauncherUpdate turns the next Submit into another update check. _launcherRestarting
	/// blocks Submit and close during the restart delay. _launcherUpdated comes from the
	/// pending_build preference. _quitAfterSession makes the next completion closure quit. _failed
	/// picks the Retry label in non-standalone mode.
	/// </summary>
	private bool _retryLauncherUpdate, _launcherRestarting, _launcherUpdated, _quitAfterSession, _failed;
	/// <summary>
	/// Filled only in editor runs without a configuration file, where they are passed to
	/// LauncherService.
	/// </summary>
	private string _clientRoot = "", _godot = "";
	private StandaloneService _standalone;
	/// <summary>
	/// Standalone progress runs _signedIn, then _releaseChecked, then a non-null _installation.
	/// Together these choose the submit label in RefreshLanguage and the single step
	/// StandaloneActionAsync performs on each press.
	/// </summary>
	private bool _signedIn, _releaseChecked, _updateAvailable, _missingStandaloneConfig;
	/// <summary>
	/// Path reported by StandaloneService.Installation. Null means nothing usable is installed yet,
	/// so the next press downloads or updates.
	/// </summary>
	private string _installation;

	public override void _Ready()
	{
		Theme = LauncherTheme.Create();
		GetWindow().Borderless = true;
		// With automatic quit off, closing the window goes through CloseLauncher, which may first
		// need to cancel work or log out.
		GetTree().AutoAcceptQuit = false;
		GetWindow().CloseRequested += CloseLauncher;
		var args = OS.GetCmdlineUserArgs();
		_smoke = Array.Exists(args, arg => arg == "--smoke-test");
		// Smoke runs start in English and never read the preferences file. A --language argument
		// still overrides afterwards.
		_language = _smoke ? "en" : LoadLanguage();
		var requestedLanguage = Option(args, "--language");
		// Only a value accepted by LauncherLanguage.IsValid replaces the saved or default
		// language.
		if (LauncherLanguage.IsValid(requestedLanguage))
		{
			_language = requestedLanguage;
		}
		var editor = OS.HasFeature("editor");
		var runtimeDirectory = Path.GetDirectoryName(OS.GetExecutablePath());
		var configuration = Path.Combine(runtimeDirectory, "launcher-config.json");
		// Inside a macOS app bundle the executable sits in Contents/MacOS, so the file is also
		// looked for in the sibling Resources folder.
		if (OperatingSystem.IsMacOS() && !File.Exists(configuration))
		{
			configuration = Path.Combine(runtimeDirectory, "../Resources/launcher-config.json");
		}
		// Finding the file selects standalone mode. Any of the listed parse or I/O failures marks
		// the configuration as missing, which later disables sign-in. The else-branches below
		// belong to this if, not to the try.
		if (File.Exists(configuration)) try
		{
			using var document = JsonDocument.Parse(File.ReadAllText(configuration));
			// releaseEndpoint must be a string holding an absolute URI. Anything else throws
			// InvalidDataException, which the catch below handles.
			if (!document.RootElement.TryGetProperty("releaseEndpoint", out var endpoint)
				|| endpoint.ValueKind != JsonValueKind.String
				|| !Uri.TryCreate(endpoint.GetString(), UriKind.Absolute, out var endpointUrl)) throw new InvalidDataException("Invalid launcher configuration.");
			_standalone = new StandaloneService(runtimeDirectory, endpointUrl);
			// Build info is optional, and each condition short-circuits to leave it null. A
			// non-string displayVersion or sourceRevision makes GetString throw
			// InvalidOperationException, which lands in the catch. The revision must be exactly 40
			// characters, and only its first 12 are kept.
			if (document.RootElement.TryGetProperty("displayVersion", out var version)
				&& version.GetString() is { } displayVersion
				&& document.RootElement.TryGetProperty("buildSequence", out var sequence)
				&& sequence.TryGetInt64(out var buildSequence)
				&& document.RootElement.TryGetProperty("sourceRevision", out var revision)
				&& revision.GetString() is { Length: 40 } sourceRevision) _buildInfo = (displayVersion, buildSequence, sourceRevision[..12]);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException
			or InvalidDataException or InvalidOperationException or ArgumentException) { _missingStandaloneConfig = true; }
		else if (editor)
		{
			// In an editor run, "--target local" (any case) selects the local target. The client
			// root defaults to a client folder beside the project, and the Godot executable
			// defaults to the running editor.
			var selected = Option(args, "--target");
			if (string.Equals(selected, "local", StringComparison.OrdinalIgnoreCase)) _target = LaunchTarget.Local;
			_clientRoot = Option(args, "--client-root")
				?? Path.GetFullPath(ProjectSettings.GlobalizePath("res://../client"));
			_godot = Option(args, "--godot") ?? OS.GetExecutablePath();
		}
		else _missingStandaloneConfig = true;
		BuildInterface();
		if (_missingStandaloneConfig)
		{
			// Sign-in stays disabled for the whole run; Submit also checks
			// _missingStandaloneConfig.
			_submit.Disabled = true;
			SetStatus("ConfigurationFailed", true);
		}
		if (!_smoke) using (var preferences = new ConfigFile())
		{
			if (preferences.Load(PreferencesPath) == Error.Ok)
			{
				// Accounts are remembered per target. SetPressedNoSignal avoids firing Toggled,
				// whose false branch would erase the saved account.
				var remembered = LoadRememberedAccount(preferences, _target);
				_account.Text = remembered;
				_remember.SetPressedNoSignal(remembered.Length > 0);
				// pending_build is written just before a self-update restart. If it equals this
				// build's sequence, the launcher reports "LauncherUpdated" after the next
				// successful check. The key is then erased, so the notice appears once.
				if (preferences.HasSectionKey("update", "pending_build"))
				{
					var pendingBuild = preferences.GetValue("update", "pending_build");
					_launcherUpdated = pendingBuild.VariantType == Variant.Type.Int
						&& _buildInfo is { } current && pendingBuild.AsInt64() == current.Sequence;
					preferences.EraseSectionKey("update", "pending_build");
					if (preferences.Save(PreferencesPath) != Error.Ok) GD.PushWarning("Could not clear the launcher update notification.");
				}
			}
		}
		FocusSignIn();
		// Smoke mode runs its checks instead of any network work. Standalone mode refreshes the
		// uninstall entry and runs the self-update check before sign-in. A local editor target
		// prepares the local server under a _session, so Cancel and Escape can stop it.
		if (_smoke) _ = RunSmokeAsync(args);
		else if (_standalone != null)
		{
			if (_buildInfo is { } info)
				RefreshWindowsRegistration(runtimeDirectory, $"Prerelease {info.Version} (build {info.Sequence:00})");
			_ = CheckLauncherUpdateAsync();
		}
		else if (!_missingStandaloneConfig && _target == LaunchTarget.Local)
		{
			var session = _session = new CancellationTokenSource();
			SetBusy(true);
			SetStatus("Connecting");
			_ = PrepareLocalServerAsync(session);
		}
	}

	/// <summary>
	/// Runs every queued action, including any enqueued while the loop is draining, so each frame
	/// empties the queue.
	/// </summary>
	public override void _Process(double delta)
	{
		while (_updates.TryDequeue(out var action)) action();
	}

	public override void _UnhandledKeyInput(InputEvent input)
	{
		// Escape first closes the settings overlay, and otherwise cancels a running _session. The
		// event is marked handled only when one of these happened, so it propagates in other
		// cases.
		if (input is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Escape)
		{
			if (_settings.Visible) HideSettings();
			else if (_session != null) CancelSession();
			else return;
			GetViewport().SetInputAsHandled();
		}
	}

	public override void _ExitTree()
	{
		// Cancels whatever is still running when the node leaves the tree, then disposes the
		// standalone service.
		_session?.Cancel();
		_launcherUpdate?.Cancel();
		_standalone?.Dispose();
	}

	/// <summary>
	/// Updates DisplayVersion of an existing per-user uninstall entry. It does this only when the
	/// entry's DisplayIcon equals the executable one directory above, followed by ",0", which ties
	/// the entry to this installation. It writes only when the stored version differs. Registry
	/// access errors are ignored.
	/// </summary>
	private static void RefreshWindowsRegistration(string runtimeDirectory, string version)
	{
		if (!OperatingSystem.IsWindows()) return;
		try
		{
			using var software = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AlsanorLauncher", true);
			var icon = Path.GetFullPath(Path.Combine(runtimeDirectory, @"..\Alsanor.exe")) + ",0";
			if (software?.GetValue("DisplayIcon") is string displayIcon && icon.Equals(displayIcon, StringComparison.OrdinalIgnoreCase)
				&& !version.Equals(software.GetValue("DisplayVersion")))
				software.SetValue("DisplayVersion", version, RegistryValueKind.String);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException) { }
	}

	/// <summary>
	/// Runs the installed main executable with --self-update-check, this process id and the
	/// language, then reads its standard output line by line. CHECK_CHANNEL, "UPDATE_FOUND n",
	/// "DOWNLOAD bytes total" and VERIFY_UPDATE become progress. UPDATED or CURRENT ends the loop.
	/// The result is applied on the main thread through _updates.
	/// </summary>
	private async Task CheckLauncherUpdateAsync()
	{
		var update = _launcherUpdate = new CancellationTokenSource();
		// Cleared here so a retry started from Submit leaves retry mode. RefreshLanguage then
		// drops the Retry label.
		_retryLauncherUpdate = false;
		RefreshLanguage();
		SetBusy(true);
		// SetBusy shows Cancel, but the check has no visible cancel. Only CloseLauncher or
		// _ExitTree cancel it.
		_cancel.Hide();
		ShowLauncherProgress("LauncherVerifyInstalled");
		var current = false;
		var restart = false;
		long sequence = 0;
		void ReportProgress(string key, double? fraction = null, params object[] arguments) =>
			_updates.Enqueue(() => ShowLauncherProgress(key, fraction, arguments));
		try
		{
			var applicationDirectory = Path.GetDirectoryName(OS.GetExecutablePath())!;
			// On macOS the main executable is reached four levels up and then inside MacOS.
			// Elsewhere it sits one directory above this one, with .exe on Windows.
			var executable = OperatingSystem.IsMacOS()
				? Path.GetFullPath(Path.Combine(applicationDirectory, "../../../../MacOS/Alsanor"))
				: Path.GetFullPath(Path.Combine(applicationDirectory, "..", OperatingSystem.IsWindows() ? "Alsanor.exe" : "Alsanor"));
			var startInfo = new ProcessStartInfo(executable)
			{
				UseShellExecute = false, CreateNoWindow = true,
				RedirectStandardOutput = true, RedirectStandardError = true
			};
			startInfo.ArgumentList.Add("--self-update-check");
			startInfo.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
			startInfo.ArgumentList.Add(_language);
			using var process = Process.Start(startInfo) ?? throw new IOException("Launcher verifier unavailable.");
			try
			{
				// Standard error is drained at the same time as standard output. This stops the
				// child blocking on a full pipe, and the text is awaited only for the failure
				// warning.
				var errors = process.StandardError.ReadToEndAsync(update.Token);
				string result;
				while ((result = await process.StandardOutput.ReadLineAsync(update.Token)) != null)
				{
					if (result is "UPDATED" or "CURRENT") break;
					var parts = result.Split(' ');
					// DOWNLOAD and VERIFY_UPDATE count only after a positive UPDATE_FOUND
					// sequence. For example, "DOWNLOAD 25000000 50000000" gives fraction 0.5 and
					// sizes 25.0 and 50.0 in decimal megabytes. A total of 0 switches to the
					// indeterminate message.
					if (parts is ["CHECK_CHANNEL"]) ReportProgress("LauncherCheckChannel");
					else if (parts is ["UPDATE_FOUND", var foundSequence] && long.TryParse(foundSequence, out sequence) && sequence > 0)
						ReportProgress("LauncherUpdateFound", null, sequence);
					else if (parts is ["DOWNLOAD", var downloaded, var total] && sequence > 0
						&& long.TryParse(downloaded, out var currentBytes) && long.TryParse(total, out var totalBytes))
					{
						if (totalBytes > 0) ReportProgress("LauncherDownloadingTotal", (double)currentBytes / totalBytes, sequence, currentBytes / 1_000_000.0, totalBytes / 1_000_000.0);
						else ReportProgress("LauncherDownloading", null, sequence, currentBytes / 1_000_000.0);
					}
					else if (parts is ["VERIFY_UPDATE"] && sequence > 0) ReportProgress("LauncherVerifyUpdate", null, sequence);
				}
				await process.WaitForExitAsync(update.Token);
				// Both outcomes need exit code 0 and the matching final line. If output ends
				// without either keyword, result is null and the check counts as failed.
				current = process.ExitCode == 0 && result == "CURRENT";
				restart = process.ExitCode == 0 && result == "UPDATED";
				if (!restart && !current)
				{
					var diagnostic = await errors;
					GD.PushWarning("Launcher update failed: " + diagnostic);
				}
			}
			catch (OperationCanceledException)
			{
				// On cancellation the child and its descendants are killed. Errors from a process
				// that has already exited are ignored.
				try { if (!process.HasExited) process.Kill(true); }
				catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { }
			}
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
		{
			GD.PushWarning("Launcher update check failed: " + exception.Message);
		}
		finally
		{
			_updates.Enqueue(() =>
			{
				// A closure belonging to a replaced check does nothing. Otherwise the source is
				// cleared and disposed before any other decision is made.
				if (_launcherUpdate != update) return;
				_launcherUpdate = null;
				update.Dispose();
				// A close requested during the check quits as soon as it ends, even if an update
				// was installed.
				if (_quitAfterSession) { GetTree().Quit(); return; }
				if (restart)
				{
					_launcherRestarting = true;
					// Closing is blocked so the restart notice and pending_build are recorded
					// before the scheduled quit 1.5 seconds later.
					_closeButton.Disabled = true;
					using var preferences = new ConfigFile();
					var loaded = preferences.Load(PreferencesPath);
					// A missing file is acceptable and creates a new one. Other load errors skip
					// the save, so an unreadable file is not overwritten.
					if (loaded == Error.Ok || loaded == Error.FileNotFound)
					{
						preferences.SetValue("update", "pending_build", sequence);
						if (preferences.Save(PreferencesPath) != Error.Ok)
							GD.PushWarning("Could not save the launcher update notification.");
					}
					if (_settings.Visible) HideSettings();
					ShowLauncherProgress("LauncherRestarting");
					GetTree().CreateTimer(1.5).Timeout += () => GetTree().Quit();
					return;
				}
				_launcherProgress.Hide();
				if (!current)
				{
					// In retry mode the submit button re-runs the check. The status separates a
					// failed update (a sequence was announced) from a failed check.
					_retryLauncherUpdate = true;
					RefreshLanguage();
					_submit.Disabled = false;
					SetStatus(sequence > 0 ? "LauncherUpdateFailed" : "LauncherUpdateCheckFailed", true);
					if (!_settings.Visible) _submit.GrabFocus();
					return;
				}
				SetBusy(false);
				// The "LauncherUpdated" notice needs both the pending_build match from _Ready and
				// known build info.
				if (_launcherUpdated && _buildInfo is { } info) SetStatus("LauncherUpdated", false, info.Sequence);
				else SetStatus(null);
				if (!_settings.Visible) FocusSignIn();
			});
		}
	}

	/// <summary>
	/// A null fraction makes the bar indeterminate. Otherwise the value is clamped to 0..1, so 1.2
	/// shows as full.
	/// </summary>
	private void ShowLauncherProgress(string key, double? fraction = null, params object[] arguments)
	{
		SetStatus(key, false, arguments);
		_launcherProgress.Indeterminate = fraction == null;
		_launcherProgress.Value = Math.Clamp(fraction ?? 0, 0, 1);
		_launcherProgress.Show();
	}

	/// <summary>
	/// Children are added in drawing order: the paper background, the framed content, the settings
	/// overlay, and the resize handle. The overlay is then moved last so it draws above and
	/// receives input before everything else.
	/// </summary>
	private void BuildInterface()
	{
		var background = ShaderBackground("Parchment", "launcher_paper");
		(background.Material as ShaderMaterial).SetShaderParameter("landscape",
			GD.Load<Texture2D>("res://Assets/ink_landscape_brushwork.png"));
		AddChild(background);
		var frame = new MarginContainer { Name = "LauncherFrame", MouseFilter = MouseFilterEnum.Ignore };
		AddChild(frame);
		frame.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		frame.AddThemeConstantOverride("margin_left", 42);
		frame.AddThemeConstantOverride("margin_right", 42);
		frame.AddThemeConstantOverride("margin_top", 12);
		frame.AddThemeConstantOverride("margin_bottom", 25);
		var root = new VBoxContainer();
		root.AddThemeConstantOverride("separation", 10);
		frame.AddChild(root);
		var top = new HBoxContainer { Name = "WindowHeader" };
		top.AddThemeConstantOverride("separation", 8);
		// The header strip drags the borderless window; DragWindow does nothing while settings are
		// open.
		top.GuiInput += input => DragWindow(top, input);
		root.AddChild(top);
		_website = WebsiteLink("WebsiteLink", "Website", "", "/es");
		top.AddChild(_website);
		top.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
		_settingsButton = ChromeButton("SettingsButton", "⚙", 20);
		top.AddChild(_settingsButton);
		_settingsButton.Pressed += ShowSettings;
		_minimizeButton = ChromeButton("MinimizeButton", "−", 22);
		top.AddChild(_minimizeButton);
		_minimizeButton.Pressed += () => GetWindow().Mode = Window.ModeEnum.Minimized;
		_closeButton = ChromeButton("CloseButton", "×", 23);
		top.AddChild(_closeButton);
		_closeButton.Pressed += CloseLauncher;
		root.AddChild(Rule());
		var layout = new HBoxContainer { Name = "LauncherLayout", SizeFlagsVertical = SizeFlags.ExpandFill };
		layout.AddThemeConstantOverride("separation", 28);
		root.AddChild(layout);
		BuildCover(layout);
		// The sign-in panel keeps a 418-pixel minimum width, and the cover takes the remaining
		// horizontal space.
		var panel = new PanelContainer { Name = "SignInPanel", CustomMinimumSize = new Vector2(418, 0), SizeFlagsVertical = SizeFlags.ShrinkCenter };
		panel.AddThemeStyleboxOverride("panel", LauncherTheme.PaperPanel());
		layout.AddChild(panel);
		var inner = new MarginContainer();
		inner.AddThemeConstantOverride("margin_left", 27);
		inner.AddThemeConstantOverride("margin_right", 27);
		inner.AddThemeConstantOverride("margin_top", 19);
		inner.AddThemeConstantOverride("margin_bottom", 19);
		panel.AddChild(inner);
		var content = new VBoxContainer();
		content.AddThemeConstantOverride("separation", 9);
		inner.AddChild(content);
		var form = new VBoxContainer { Name = "SignInForm" };
		form.AddThemeConstantOverride("separation", 9);
		content.AddChild(form);
		var heading = LocalizedLabel("StandaloneSignIn", 40);
		heading.ThemeTypeVariation = "DisplayLabel";
		form.AddChild(heading);
		_account = Field(form, "Account", L("AccountHint"), false);
		_account.Name = "AccountInput";
		_password = Field(form, "Password", L("PasswordHint"), true);
		_password.Name = "PasswordInput";
		// Both fields accept at most 23 characters.
		_account.MaxLength = 23;
		_password.MaxLength = 23;
		var passwordOptions = new HBoxContainer();
		passwordOptions.AddThemeConstantOverride("separation", 5);
		form.AddChild(passwordOptions);
		// The English text is only initial; RefreshLanguage replaces it with the localized key.
		_reveal = new Button { Text = "Show password", ToggleMode = true, Flat = true, CustomMinimumSize = new Vector2(0, 25) };
		_reveal.AddThemeFontSizeOverride("font_size", 11);
		LauncherTheme.Secondary(_reveal, 4);
		_reveal.Toggled += shown => { _password.Secret = !shown; _reveal.Text = L(shown ? "HidePassword" : "ShowPassword"); };
		passwordOptions.AddChild(_reveal);
		passwordOptions.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
		_remember = new CheckBox { Name = "RememberAccount" };
		// Unchecking erases the saved account at once. Checking saves nothing until a sign-in
		// succeeds.
		_remember.Toggled += enabled => { if (!enabled) SaveAccountPreference(""); };
		_remember.AddThemeFontSizeOverride("font_size", 11);
		passwordOptions.AddChild(_remember);
		_forget = new Button { Name = "SignOutButton", Flat = true, Visible = false };
		_forget.AddThemeFontSizeOverride("font_size", 11);
		LauncherTheme.Secondary(_forget, 4);
		// Shown only while signed in to the standalone service.
		_forget.Pressed += () => _ = StandaloneLogoutAsync();
		passwordOptions.AddChild(_forget);
		_submit = new Button { Name = "SignInButton", Text = "Sign in & play", CustomMinimumSize = new Vector2(0, 46) };
		_submit.Pressed += Submit;
		form.AddChild(_submit);
		_status = LauncherTheme.Label("", 12, LauncherTheme.Muted);
		_status.Name = "ConnectionStatus";
		_status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		var progress = new HBoxContainer { CustomMinimumSize = new Vector2(0, 39) };
		form.AddChild(progress);
		var progressText = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		progressText.AddThemeConstantOverride("separation", 2);
		progress.AddChild(progressText);
		progressText.AddChild(_status);
		_launcherProgress = new ProgressBar
		{
			Name = "LauncherUpdateProgress", MaxValue = 1, Step = 0, ShowPercentage = false,
			Visible = false, CustomMinimumSize = new Vector2(0, 8)
		};
		progressText.AddChild(_launcherProgress);
		_cancel = new Button { Name = "CancelButton", Text = "Cancel", Visible = false, CustomMinimumSize = new Vector2(82, 38), SizeFlagsVertical = SizeFlags.ShrinkCenter };
		LauncherTheme.Secondary(_cancel, 8);
		_cancel.Pressed += CancelSession;
		progress.AddChild(_cancel);
		// Enter in the account field moves to the password field, and Enter there submits.
		_account.TextSubmitted += _ => _password.GrabFocus();
		_password.TextSubmitted += _ => Submit();
		content.AddChild(Rule());
		_createAccount = WebsiteLink("CreateAccountLink", "CreateAccount", "/account", "/cuenta");
		// The create-account link appears only for the production target.
		_createAccount.Visible = _target == LaunchTarget.Production;
		_createAccount.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
		content.AddChild(_createAccount);
		BuildSettings();
		// Must run after BuildSettings, because RefreshLanguage writes to the settings controls.
		RefreshLanguage();
		var resizeHandle = new Control { Name = "ResizeHandle", MouseDefaultCursorShape = CursorShape.Fdiagsize };
		AddChild(resizeHandle);
		resizeHandle.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomRight);
		resizeHandle.OffsetLeft = -12;
		resizeHandle.OffsetTop = -12;
		// A 12-by-12 corner handle starts a native bottom-right resize on left press, except while
		// settings are open.
		resizeHandle.GuiInput += input =>
		{
			if (!_settings.Visible && input is InputEventMouseButton mouse &&
			    mouse.ButtonIndex == MouseButton.Left && mouse.Pressed)
			{
				GetWindow().StartResize(DisplayServer.WindowResizeEdge.BottomRight);
				resizeHandle.AcceptEvent();
			}
		};
		// Placed last so the modal overlay covers the resize handle and header as well.
		MoveChild(_settings, GetChildCount() - 1);
	}

	/// <summary>
	/// The cover art also drags the window. Its shader receives cover_size now and on every resize.
	/// </summary>
	private void BuildCover(HBoxContainer layout)
	{
		var cover = new Control { Name = "GrimoireCover", SizeFlagsHorizontal = SizeFlags.ExpandFill };
		layout.AddChild(cover);
		cover.GuiInput += input => DragWindow(cover, input);
		var artwork = ShaderBackground("ArcaneArtwork", "grimoire_cover");
		cover.AddChild(artwork);
		var material = artwork.Material as ShaderMaterial;
		material.SetShaderParameter("ink_wash", GD.Load<Texture2D>("res://Assets/ink_wash.png"));
		cover.Resized += () => material.SetShaderParameter("cover_size", cover.Size);
		material.SetShaderParameter("cover_size", cover.Size);
		var overlay = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
		cover.AddChild(overlay);
		overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomWide);
		// Places the edition line and wordmark in a band from 158 to 34 pixels above the cover's
		// bottom edge.
		overlay.OffsetTop = -158;
		overlay.OffsetBottom = -34;
		var text = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		text.AddThemeConstantOverride("separation", 3);
		overlay.AddChild(text);
		var edition = LocalizedLabel("EpisodeEdition", 14, LauncherTheme.Gold);
		edition.HorizontalAlignment = HorizontalAlignment.Center;
		text.AddChild(edition);
		var wordmark = LauncherTheme.Label("AlsanorRO", 76, LauncherTheme.Cream);
		wordmark.ThemeTypeVariation = "DisplayLabel";
		wordmark.HorizontalAlignment = HorizontalAlignment.Center;
		wordmark.AddThemeColorOverride("font_shadow_color", new Color("7a2145"));
		wordmark.AddThemeConstantOverride("shadow_offset_x", 3);
		wordmark.AddThemeConstantOverride("shadow_offset_y", 4);
		text.AddChild(wordmark);
	}

	/// <summary>
	/// The overlay starts hidden and spans the window. Its shaded ColorRect keeps the default mouse
	/// filter, so clicks stop there instead of reaching controls below.
	/// </summary>
	private void BuildSettings()
	{
		_settings = new Control { Name = "SettingsOverlay", Visible = false };
		AddChild(_settings);
		_settings.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		var shade = new ColorRect { Color = new Color(0, 0, 0, 0.45f) };
		_settings.AddChild(shade);
		shade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		var center = new CenterContainer();
		_settings.AddChild(center);
		center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		_settingsPanel = new PanelContainer { Name = "SettingsPanel", CustomMinimumSize = new Vector2(380, 0) };
		_settingsPanel.AddThemeStyleboxOverride("panel", LauncherTheme.PaperPanel());
		center.AddChild(_settingsPanel);
		var inner = new MarginContainer();
		inner.AddThemeConstantOverride("margin_left", 24);
		inner.AddThemeConstantOverride("margin_right", 24);
		inner.AddThemeConstantOverride("margin_top", 16);
		inner.AddThemeConstantOverride("margin_bottom", 20);
		_settingsPanel.AddChild(inner);
		var content = new VBoxContainer();
		content.AddThemeConstantOverride("separation", 10);
		inner.AddChild(content);
		var header = new HBoxContainer();
		content.AddChild(header);
		var title = LocalizedLabel("Settings", 24);
		title.ThemeTypeVariation = "DisplayLabel";
		title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		header.AddChild(title);
		_settingsClose = ChromeButton("SettingsCloseButton", "×", 23);
		_settingsClose.Pressed += HideSettings;
		header.AddChild(_settingsClose);
		content.AddChild(LocalizedLabel("Language", 13));
		_languageOption = new OptionButton { Name = "LanguageOption" };
		_languageOption.AddItem("English");
		_languageOption.AddItem("Español");
		// Item index 1 is Spanish and any other index is English. The choice is saved to
		// preferences.
		_languageOption.ItemSelected += index => ChangeLanguage(index == 1 ? "es" : "en", true);
		content.AddChild(_languageOption);
		_settingsNote = LauncherTheme.Label("", 11, LauncherTheme.Muted);
		_settingsNote.Name = "SettingsNote";
		_settingsNote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		content.AddChild(_settingsNote);
		_buildLabel = LauncherTheme.Label("", 11, LauncherTheme.Muted);
		_buildLabel.Name = "BuildLabel";
		// _buildInfo is already parsed in _Ready before BuildInterface runs, so this visibility is
		// final.
		_buildLabel.Visible = _buildInfo != null;
		content.AddChild(_buildLabel);
		_settingsDone = new Button { Name = "SettingsDoneButton", CustomMinimumSize = new Vector2(0, 40) };
		_settingsDone.Pressed += HideSettings;
		content.AddChild(_settingsDone);
	}

	private static ColorRect ShaderBackground(string name, string shader) => new()
	{
		Name = name,
		MouseFilter = MouseFilterEnum.Ignore,
		AnchorRight = 1,
		AnchorBottom = 1,
		Material = new ShaderMaterial { Shader = GD.Load<Shader>("res://UI/" + shader + ".gdshader") }
	};

	/// <summary>
	/// A one-pixel horizontal divider that ignores the mouse.
	/// </summary>
	private static ColorRect Rule() => new()
	{
		Color = LauncherTheme.Border,
		CustomMinimumSize = new Vector2(0, 1),
		MouseFilter = MouseFilterEnum.Ignore
	};

	private LinkButton WebsiteLink(string name, string key, string englishPath, string spanishPath)
	{
		var button = new LinkButton
		{
			Name = name, Text = L(key), SizeFlagsVertical = SizeFlags.ShrinkCenter,
			Underline = LinkButton.UnderlineMode.OnHover, MouseDefaultCursorShape = CursorShape.PointingHand
		};
		button.AddThemeFontSizeOverride("font_size", 12);
		// The path is chosen when the link is clicked, so it follows a language change made later.
		button.Pressed += () => OS.ShellOpen("https://www.game-portal.example" + (_language == "es" ? spanishPath : englishPath));
		return button;
	}

	private static Button ChromeButton(string name, string symbol, int size)
	{
		// A 34-by-34 header button whose normal state is drawn transparent.
		var button = new Button { Name = name, Text = symbol, CustomMinimumSize = new Vector2(34, 34) };
		button.AddThemeFontSizeOverride("font_size", size);
		LauncherTheme.Secondary(button, 0);
		button.AddThemeStyleboxOverride("normal", LauncherTheme.Box(Colors.Transparent, Colors.Transparent, 0, 0));
		return button;
	}

	private void DragWindow(Control area, InputEvent input)
	{
		// Only a left-button press starts the native drag. The event is then accepted so nothing
		// below handles it.
		if (!_settings.Visible && input is InputEventMouseButton mouse &&
		    mouse.ButtonIndex == MouseButton.Left && mouse.Pressed)
		{
			GetWindow().StartDrag();
			area.AcceptEvent();
		}
	}

	/// <summary>
	/// Wraps a localized title and a LineEdit in their own section. StandaloneActionAsync hides a
	/// field together with its title through GetParent.
	/// </summary>
	private LineEdit Field(VBoxContainer form, string title, string hint, bool secret)
	{
		var section = new VBoxContainer();
		section.AddThemeConstantOverride("separation", 6);
		section.AddChild(LocalizedLabel(title, 13));
		var input = new LineEdit { PlaceholderText = hint, Secret = secret, CustomMinimumSize = new Vector2(0, 42) };
		section.AddChild(input);
		form.AddChild(section);
		return input;
	}

	/// <summary>
	/// Runs under the session created in _Ready. Cancellation counts only when this session's token
	/// asked for it. Other failures log just the exception type and show "ServerUnavailable".
	/// </summary>
	private async Task PrepareLocalServerAsync(CancellationTokenSource session)
	{
		string status = null;
		try
		{
			await _service.PrepareLocalServerAsync(_clientRoot, session.Token);
		}
		catch (OperationCanceledException) when (session.IsCancellationRequested) { status = "Canceled"; }
		catch (Exception exception)
		{
			GD.PushWarning($"Local server preparation failed ({exception.GetType().Name}).");
			status = "ServerUnavailable";
		}
		_updates.Enqueue(() =>
		{
			if (_session != session) return;
			_session = null;
			session.Dispose();
			if (_quitAfterSession) { GetTree().Quit(); return; }
			SetBusy(false);
			// A null status clears the line. Only a server failure is styled as an error.
			_failed = status == "ServerUnavailable";
			SetStatus(status, _failed);
			if (!_settings.Visible) FocusSignIn();
		});
	}

	/// <summary>
	/// Focuses the password field when an account is already filled in, for example a remembered
	/// one.
	/// </summary>
	private void FocusSignIn()
	{
		if (_account.Text.Length == 0) _account.GrabFocus();
		else _password.GrabFocus();
	}

	/// <summary>
	/// Reads the account stored under the target's name. Non-string, invalid or blank values count
	/// as no remembered account and return "".
	/// </summary>
	private static string LoadRememberedAccount(ConfigFile preferences, LaunchTarget target)
	{
		var value = preferences.GetValue("account", target.ToString(), "");
		if (value.VariantType != Variant.Type.String) return "";
		var account = value.AsString();
		return LauncherHandoff.ValidCredential(account) && !string.IsNullOrWhiteSpace(account) ? account : "";
	}

	/// <summary>
	/// Loads the whole file first so other sections, such as the language, survive. It aborts on
	/// any load error except a missing file, so an unreadable file is not replaced.
	/// </summary>
	private void SaveAccountPreference(string account)
	{
		if (_smoke) return;
		using var preferences = new ConfigFile();
		var loaded = preferences.Load(PreferencesPath);
		if (loaded != Error.Ok && loaded != Error.FileNotFound)
		{
			GD.PushWarning("Could not load launcher preferences.");
			return;
		}
		// Saves only when UpdateAccountPreference actually changed something.
		if (UpdateAccountPreference(preferences, _target, account) && preferences.Save(PreferencesPath) != Error.Ok)
			GD.PushWarning("Could not save launcher preferences.");
	}

	/// <summary>
	/// A non-empty account is stored, and an empty one erases the key. It returns false when the
	/// key to erase is already absent.
	/// </summary>
	private static bool UpdateAccountPreference(ConfigFile preferences, LaunchTarget target, string account)
	{
		var key = target.ToString();
		if (account.Length > 0) preferences.SetValue("account", key, account);
		else if (preferences.HasSectionKey("account", key)) preferences.EraseSectionKey("account", key);
		else return false;
		return true;
	}

	private void Submit()
	{
		// One operation at a time: ignored while any session, update check or restart is in
		// progress, while settings are open, or without a usable configuration.
		if (_session != null || _launcherUpdate != null || _launcherRestarting || _settings.Visible || _missingStandaloneConfig) return;
		if (_retryLauncherUpdate)
		{
			_ = CheckLauncherUpdateAsync();
			return;
		}
		if (_standalone != null)
		{
			StandaloneSubmit();
			return;
		}
		// In editor mode both fields must pass LauncherHandoff.ValidCredential. Focus then moves
		// to whichever field failed, starting with the account.
		if (!LauncherHandoff.ValidCredential(_account.Text.Trim()) || !LauncherHandoff.ValidCredential(_password.Text))
		{
			SetStatus("InvalidCredentials", true);
			(LauncherHandoff.ValidCredential(_account.Text.Trim()) ? _password : _account).GrabFocus();
			return;
		}
		var request = new LaunchRequest(_target, _account.Text.Trim(), _password.Text, _language);
		// The password is cleared from the field as soon as the request holds it, and the reveal
		// toggle is reset without firing its handler.
		_password.Clear();
		_password.Secret = true;
		_reveal.SetPressedNoSignal(false);
		_reveal.Text = L("ShowPassword");
		_session = new CancellationTokenSource();
		_failed = false;
		SetBusy(true);
		SetStatus("Connecting");
		_ = RunSessionAsync(request, _session);
	}

	private void StandaloneSubmit()
	{
		// Credentials are checked only before sign-in. Once signed in, the password field is
		// hidden and each press advances the next step.
		if (!_signedIn && (!LauncherHandoff.ValidCredential(_account.Text.Trim()) || !LauncherHandoff.ValidCredential(_password.Text)))
		{
			SetStatus("InvalidCredentials", true);
			return;
		}
		var account = _account.Text.Trim();
		var password = _password.Text;
		_password.Clear();
		var session = _session = new CancellationTokenSource();
		SetBusy(true);
		SetStatus("Connecting");
		_ = StandaloneActionAsync(account, password, session);
	}

	/// <summary>
	/// Performs one step per press. Sign-in, followed by the release check in the same call; or
	/// install when nothing is installed; or launch. failureStatus follows the current step, so a
	/// generic failure reports the step that failed.
	/// </summary>
	private async Task StandaloneActionAsync(string account, string password, CancellationTokenSource session)
	{
		string error = null;
		bool launched = false, canceled = false, signedInNow = false;
		var failureStatus = "ConnectionFailed";
		object[] errorArguments = [];
		try
		{
			if (!_signedIn)
			{
				await _standalone.SignInAsync(account, password, session.Token);
				// Drops the local copy of the password once sign-in succeeds.
				password = "";
				_signedIn = signedInNow = true;
			}
			if (!_releaseChecked)
			{
				failureStatus = "GameUpdateCheckFailed";
				await _standalone.CheckForUpdateAsync(session.Token);
				_installation = _standalone.Installation;
				_updateAvailable = _standalone.UpdateAvailable;
				_releaseChecked = true;
			}
			else if (_installation == null)
			{
				failureStatus = _updateAvailable ? "GameUpdateFailed" : "GameDownloadFailed";
				// Progress closures check the session first, so a cancelled or replaced install no
				// longer updates the status.
				_updates.Enqueue(() =>
				{
					if (_session == session) SetStatus("PreparingDownload");
				});
				await _standalone.InstallAsync(progress => _updates.Enqueue(() =>
				{
					if (_session == session) ShowGameDownloadProgress(progress);
				}), session.Token);
				// An install that completes without reporting an installation path is treated as
				// the download or update failing.
				_installation = _standalone.Installation ?? throw new IOException();
				_updateAvailable = false;
			}
			else
			{
				failureStatus = "GameLaunchFailed";
				await _standalone.LaunchAsync(_installation, _language, session.Token);
				launched = true;
			}
		}
		catch (OperationCanceledException) when (session.IsCancellationRequested) { canceled = true; }
		catch (RememberedSessionRejectedException)
		{
			// A rejected remembered session resets every step, returning the launcher to sign-in.
			_signedIn = false;
			_releaseChecked = false;
			_updateAvailable = false;
			_installation = null;
			error = "SessionExpired";
		}
		catch (InsufficientGameSpaceException exception)
		{
			error = "GameInsufficientSpace";
			// Missing space is shown in GiB, rounded up to one decimal. For example, 1,700,000,000
			// bytes is 1.583 GiB, times 10 is 15.83, which rounds up to 16, giving 1.6.
			errorArguments = [Math.Ceiling(exception.MissingBytes / 1_073_741_824.0 * 10d) / 10d];
		}
		catch (Exception exception)
		{
			error = failureStatus;
			// Logs only the exception type and HResult in hex, not its message.
			GD.PushWarning($"Standalone launcher {failureStatus}: {exception.GetType().Name} (0x{exception.HResult:X8}).");
		}
		finally
		{
			_updates.Enqueue(() =>
			{
				if (_session != session) return;
				_session = null;
				session.Dispose();
				// The account is remembered only after a sign-in that happened in this call, and
				// only if the checkbox is still checked.
				if (signedInNow && _remember.ButtonPressed) SaveAccountPreference(account);
				if (launched) { GetTree().Quit(); return; }
				// If a close is pending, the launcher logs out first when signed in, and that
				// logout quits when it finishes.
				if (_quitAfterSession)
				{
					if (_signedIn) _ = StandaloneLogoutAsync();
					else GetTree().Quit();
					return;
				}
				SetBusy(false);
				// Signed-in mode locks the account field and hides the password section, reveal
				// and remember controls, showing Logout instead.
				_account.Editable = !_signedIn;
				_password.GetParent<Control>().Visible = !_signedIn;
				_reveal.Visible = !_signedIn;
				_remember.Visible = !_signedIn;
				_forget.Visible = _signedIn;
				_forget.Text = L("Logout");
				_submit.Text = L(!_signedIn ? "StandaloneSignIn" : !_releaseChecked ? "CheckRelease" :
					_installation == null ? _updateAvailable ? "Update" : "Download" : "Start");
				// An error shows in error colour with its arguments. A cancel without an error
				// shows "Canceled", and success clears the line.
				SetStatus(error ?? (canceled ? "Canceled" : null), error != null, errorArguments);
			});
		}
	}

	private void ShowGameDownloadProgress(InstallProgress progress)
	{
		if (progress.Verifying) { SetStatus("VerifyingDownload"); return; }
		// Speeds of at least one MiB/s show in MiB with one decimal, others in whole KiB. For
		// example, 2,306,867.2 bytes per second shows as "2.2 MiB/s".
		var speed = progress.BytesPerSecond >= 1048576
			? $"{progress.BytesPerSecond / 1048576:0.0} MiB/s"
			: $"{progress.BytesPerSecond / 1024:0} KiB/s";
		SetStatus("GameDownloadProgress", false, progress.Fraction, progress.DownloadedChunks,
			progress.TotalChunks, speed);
	}

	/// <summary>
	/// Logout gets its own _session with a 10-second timeout. Any exception counts as not revoked,
	/// but local sign-in state is reset either way, and the status says which case applied.
	/// </summary>
	private async Task StandaloneLogoutAsync()
	{
		var session = _session = new CancellationTokenSource(TimeSpan.FromSeconds(10));
		SetBusy(true);
		var revoked = false;
		try { revoked = await _standalone.LogoutAsync(session.Token); }
		catch (Exception) { }
		_updates.Enqueue(() =>
		{
			if (_session != session) return;
			_session = null;
			session.Dispose();
			_signedIn = _releaseChecked = _updateAvailable = false;
			_installation = null;
			SetBusy(false);
			_account.Editable = true;
			_password.GetParent<Control>().Visible = true;
			_reveal.Visible = true;
			_remember.Visible = true;
			_forget.Visible = false;
			_submit.Text = L("StandaloneSignIn");
			SetStatus(revoked ? "Forgotten" : "ForgottenLocally");
			if (_quitAfterSession) GetTree().Quit();
		});
	}

	private async Task RunSessionAsync(LaunchRequest request, CancellationTokenSource session)
	{
		string error = null;
		var canceled = false;
		try
		{
			// Progress callbacks are posted through _updates. Clearing request afterwards drops
			// this method's reference to the password-carrying request while the run continues.
			var run = _service.RunAsync(request, _clientRoot, _godot, progress => _updates.Enqueue(() => OnProgress(progress)),
				session.Token);
			request = null;
			await run;
		}
		catch (OperationCanceledException) { canceled = true; }
		catch (Exception) { if (_target == LaunchTarget.Local) _service.InvalidateLocalServer(); error = "ConnectionFailed"; }
		finally
		{
			_updates.Enqueue(() =>
			{
				if (_session != session) return;
				_session = null;
				session.Dispose();
				// Success means no error and no cancellation. It saves the remembered account and
				// quits the launcher.
				var succeeded = error == null && !canceled;
				if (succeeded && _remember.ButtonPressed) SaveAccountPreference(_account.Text.Trim());
				if (_quitAfterSession || succeeded) { GetTree().Quit(); return; }
				// Otherwise the window is restored and shown again, and the submit button offers
				// Retry after an error.
				if (GetWindow().Mode == Window.ModeEnum.Minimized) GetWindow().Mode = Window.ModeEnum.Windowed;
				GetWindow().Show();
				SetBusy(false);
				_failed = error != null;
				_submit.Text = L(_failed ? "Retry" : "SignIn");
				SetStatus(error ?? "Canceled", _failed);
				if (_settings.Visible) _languageOption.GrabFocus();
				else _password.GrabFocus();
			});
		}
	}

	/// <summary>
	/// Ignores progress that arrives after cancellation or after the session ended. Connecting maps
	/// to "Waiting", any other value to "Connecting", and Authenticated then switches to
	/// "GameRunning".
	/// </summary>
	private void OnProgress(LaunchProgress progress)
	{
		if (_session == null || _session.IsCancellationRequested) return;
		SetStatus(progress == LaunchProgress.Connecting ? "Waiting" : "Connecting");
		if (progress == LaunchProgress.Authenticated) SetStatus("GameRunning");
	}

	private void SetBusy(bool busy)
	{
		// The account field stays read-only while signed in, even when idle.
		_account.Editable = !busy && !_signedIn;
		_password.Editable = !busy;
		_submit.Disabled = busy;
		_reveal.Disabled = busy;
		_remember.Disabled = busy;
		_forget.Disabled = busy;
		_cancel.Visible = busy;
		// Re-enabled here because CancelSession disables it until the next busy state.
		_cancel.Disabled = false;
		if (busy) _cancel.GrabFocus();
	}

	/// <summary>
	/// Only requests cancellation. The owning task's completion closure clears the state. Cancel
	/// stays disabled so repeated presses do nothing.
	/// </summary>
	private void CancelSession()
	{
		if (_session == null && _launcherUpdate == null) return;
		_session?.Cancel();
		_launcherUpdate?.Cancel();
		_cancel.Disabled = true;
	}

	/// <summary>
	/// Ignored during a self-update restart. An idle, signed-in standalone launcher logs out before
	/// quitting. An idle one quits at once. Otherwise running work is cancelled, and its completion
	/// closure quits because _quitAfterSession is set.
	/// </summary>
	private void CloseLauncher()
	{
		if (_launcherRestarting) return;
		if (_session == null && _launcherUpdate == null && _standalone != null && _signedIn)
		{
			_quitAfterSession = true;
			_ = StandaloneLogoutAsync();
			return;
		}
		if (_session == null && _launcherUpdate == null)
		{
			GetTree().Quit();
			return;
		}
		_quitAfterSession = true;
		_closeButton.Disabled = true;
		CancelSession();
	}

	private string L(string key) => LauncherLanguage.Get(key, _language);

	private Label LocalizedLabel(string key, int size = 15, Color? color = null)
	{
		var label = LauncherTheme.Label(L(key), size, color);
		_localizedLabels.Add(label, key);
		return label;
	}

	/// <summary>
	/// Falls back to English when the file is missing or unreadable, or the stored value is not a
	/// valid language string.
	/// </summary>
	private static string LoadLanguage()
	{
		using var preferences = new ConfigFile();
		if (preferences.Load(PreferencesPath) != Error.Ok) return "en";
		var value = preferences.GetValue("interface", "language", "en");
		if (value.VariantType != Variant.Type.String) return "en";
		var language = value.AsString();
		return LauncherLanguage.IsValid(language) ? language : "en";
	}

	private void ChangeLanguage(string language, bool persist)
	{
		if (!LauncherLanguage.IsValid(language)) return;
		_language = language;
		if (persist && !_smoke)
		{
			using var preferences = new ConfigFile();
			var loaded = preferences.Load(PreferencesPath);
			preferences.SetValue("interface", "language", language);
			// If loading failed for any reason other than a missing file, the left side is true
			// and Save is skipped, so an unreadable file is not overwritten. Either failure shows
			// LanguageSaveFailed in settings.
			_languageSaveFailed = loaded != Error.Ok && loaded != Error.FileNotFound ||
				preferences.Save(PreferencesPath) != Error.Ok;
		}
		RefreshLanguage();
	}

	private void SetStatus(string key, bool error = false, params object[] arguments)
	{
		_statusKey = key;
		_statusArguments = arguments;
		// The key's translation is used as a format string with the arguments. A null key clears
		// the text.
		_status.Text = key == null ? "" : string.Format(L(key), arguments);
		_status.AddThemeColorOverride("font_color", error ? LauncherTheme.Error : LauncherTheme.Muted);
	}

	private void RefreshLanguage()
	{
		foreach (var (label, key) in _localizedLabels) label.Text = L(key);
		_account.PlaceholderText = L("AccountHint");
		_password.PlaceholderText = L("PasswordHint");
		// The standalone label follows the step order: sign in, check release, update or download,
		// start. Otherwise it shows Retry after a failure or SignIn. Retry mode for the launcher
		// update overrides both.
		_submit.Text = L(_standalone != null ? !_signedIn ? "StandaloneSignIn" : !_releaseChecked ? "CheckRelease" :
			_installation == null ? _updateAvailable ? "Update" : "Download" : "Start" : _failed ? "Retry" : "SignIn");
		if (_retryLauncherUpdate) _submit.Text = L("Retry");
		_remember.Text = L("Remember");
		_remember.TooltipText = L("RememberHint");
		_forget.Text = L("Logout");
		_cancel.Text = L("Cancel");
		_reveal.Text = L(_reveal.ButtonPressed ? "HidePassword" : "ShowPassword");
		_website.Text = L("Website");
		_createAccount.Text = L("CreateAccount");
		_settingsButton.TooltipText = L("Settings");
		_minimizeButton.TooltipText = L("Minimize");
		_closeButton.TooltipText = L("Close");
		_settingsClose.TooltipText = L("Close");
		_settingsDone.Text = L("Done");
		_settingsNote.Text = L(_languageSaveFailed ? "LanguageSaveFailed" : "LanguageSaved");
		_settingsNote.AddThemeColorOverride("font_color", _languageSaveFailed ? LauncherTheme.Error : LauncherTheme.Muted);
		_languageOption.Select(_language == "es" ? 1 : 0);
		if (_buildInfo is { } info) _buildLabel.Text = string.Format(L("LauncherBuildInfo"), info.Version, info.Sequence, info.Commit);
		// Re-formats the stored status with its original arguments in the new language.
		if (_statusKey != null) _status.Text = string.Format(L(_statusKey), _statusArguments);
	}

	private void ShowSettings()
	{
		if (_settings.Visible) return;
		// Remembers the focused control so HideSettings can return focus to it.
		_focusBeforeSettings = GetViewport().GuiGetFocusOwner();
		_settings.Show();
		_languageOption.GrabFocus();
	}

	private void HideSettings()
	{
		if (!_settings.Visible) return;
		// Closes the language dropdown too, so it does not stay open above a hidden overlay.
		_languageOption.GetPopup().Hide();
		_settings.Hide();
		// Falls back to the settings button when the remembered control was freed or left the
		// tree.
		if (GodotObject.IsInstanceValid(_focusBeforeSettings) && _focusBeforeSettings.IsInsideTree())
			_focusBeforeSettings.GrabFocus();
		else _settingsButton.GrabFocus();
		_focusBeforeSettings = null;
	}

	/// <summary>
	/// Each check throws InvalidOperationException with a description. The catch prints
	/// LAUNCHER_SMOKE_FAILED and exits with code 1. Preferences are only round-tripped through text
	/// in memory, never written to disk.
	/// </summary>
	private async Task RunSmokeAsync(string[] args)
	{
		try
		{
			var rendered = DisplayServer.GetName() != "headless";
			if (!(bool)ProjectSettings.GetSetting("display/window/size/borderless") ||
				rendered && !GetWindow().Borderless) throw new InvalidOperationException("Launcher window is not configured without native chrome.");
			if (_account.Text.Length != 0 || _password.Text.Length != 0 || !_password.Secret || _session != null)
				throw new InvalidOperationException("Initial sign-in state is invalid.");
			using (var preferences = new ConfigFile())
			using (var reloaded = new ConfigFile())
			{
				preferences.SetValue("interface", "language", "es");
				UpdateAccountPreference(preferences, _target, "smoke");
				var otherTarget = _target == LaunchTarget.Local ? LaunchTarget.Production : LaunchTarget.Local;
				// Verifies that storing the account keeps the language key and does not leak into
				// the other target's key.
				if (reloaded.Parse(preferences.EncodeToText()) != Error.Ok
					|| reloaded.GetValue("interface", "language").AsString() != "es"
					|| LoadRememberedAccount(reloaded, otherTarget).Length > 0)
					throw new InvalidOperationException("Remembering the username changed other launcher preferences.");
				_account.Text = LoadRememberedAccount(reloaded, _target);
				_remember.SetPressedNoSignal(true);
				// With only a remembered account and no password, Submit must refuse with
				// InvalidCredentials and start no session.
				Submit();
				if (_account.Text != "smoke" || _statusKey != "InvalidCredentials" || _session != null)
					throw new InvalidOperationException("Remembered username did not require a password.");
				UpdateAccountPreference(reloaded, _target, "");
				if (LoadRememberedAccount(reloaded, _target).Length > 0)
					throw new InvalidOperationException("Clearing the remembered username retained it.");
				_remember.SetPressedNoSignal(false);
			}
			var selectedLanguage = _language;
			_account.Text = "smoke";
			_password.Text = "smoke";
			SetStatus("ConnectionFailed", true);
			// Switching language must keep typed input and re-render both the submit label and the
			// stored status in Spanish, then in English.
			ChangeLanguage("es", true);
			if (_submit.Text != (_standalone == null ? "Entrar y jugar" : "Iniciar sesión")
				|| !_status.Text.StartsWith("No se pudo conectar.", StringComparison.Ordinal)
				|| _account.Text != "smoke" || _password.Text != "smoke")
				throw new InvalidOperationException("Language change lost input or did not refresh dynamic text.");
			ChangeLanguage("en", true);
			if (_submit.Text != (_standalone == null ? "Sign in & play" : "Sign in") || !_status.Text.StartsWith("Connection failed.", StringComparison.Ordinal))
				throw new InvalidOperationException("English language selection did not refresh the interface.");
			ChangeLanguage(selectedLanguage, false);
			if (_standalone != null)
			{
				// Steps the standalone state by hand to check that the submit label becomes
				// Download, then Update, then Start.
				_signedIn = true; _releaseChecked = true; _installation = null;
				RefreshLanguage();
				if (_submit.Text != L("Download")) throw new InvalidOperationException("Authenticated download action missing.");
				_updateAvailable = true;
				RefreshLanguage();
				if (_submit.Text != L("Update")) throw new InvalidOperationException("Authenticated update action missing.");
				_updateAvailable = false;
				_installation = "fixture";
				RefreshLanguage();
				if (_submit.Text != L("Start")) throw new InvalidOperationException("Installed game action missing.");
				_signedIn = false; _releaseChecked = false; _installation = null;
				RefreshLanguage();
			}
			_account.Clear();
			_password.Clear();
			SetStatus(null);
			SetBusy(true);
			// Waits a frame so layout reflects the busy state before the Cancel button's position
			// is measured against the window.
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			if (!_cancel.Visible || _cancel.GetGlobalRect().End.Y > Size.Y)
				throw new InvalidOperationException("Pending connection cannot be canceled within the launcher.");
			ChangeLanguage("en", false);
			// 15 of 403 chunks at 2.3068672e6 bytes per second must render as "2.2 MiB/s" in both
			// languages.
			ShowGameDownloadProgress(new InstallProgress(15, 403, 0.04, 2.3068672e6, false));
			if (!_status.Text.Contains("15 of 403 blocks", StringComparison.Ordinal))
				throw new InvalidOperationException("Game download progress did not show the verified blocks.");
			ChangeLanguage("es", false);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			if (_status.Text != $"Descargando… {0.04:P0}\n15 de 403 bloques · {2.2:0.0} MiB/s" || _status.GetGlobalRect().End.Y > Size.Y)
				throw new InvalidOperationException("Game download progress did not fit or stay localized.");
			_cancel.Hide();
			// Checks a determinate launcher progress of 0.5 with build 12 in Spanish, and that the
			// bar fits inside the window.
			ShowLauncherProgress("LauncherDownloadingTotal", .5, 12L, 25d, 50d);
			ChangeLanguage("es", false);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			if (!_launcherProgress.Visible || _launcherProgress.Indeterminate || _launcherProgress.Value != .5
				|| !_status.Text.Contains("compilación 12", StringComparison.Ordinal)
				|| _launcherProgress.GetGlobalRect().End.Y > Size.Y)
				throw new InvalidOperationException("Launcher update progress did not fit or stay localized.");
			_launcherProgress.Hide();
			ChangeLanguage(selectedLanguage, false);
			SetStatus(null);
			SetBusy(false);
			_account.GrabFocus();
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			if ((_createAccount.Visible && _createAccount.GetGlobalRect().End.Y > Size.Y) || _account.Size.X < 180 || !_submit.Visible || _cancel.Visible)
				throw new InvalidOperationException("Sign-in controls do not fit the launcher.");
			if (_closeButton.GetGlobalRect().End.X > Size.X || !_minimizeButton.Visible || !_settingsButton.Visible)
				throw new InvalidOperationException("Borderless window controls do not fit the launcher.");
			ShowSettings();
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			if (!_settings.Visible || _settingsPanel.GetGlobalRect().End.Y > Size.Y || _settingsPanel.GetGlobalRect().Position.Y < 0 || GetViewport().GuiGetFocusOwner() != _languageOption)
				throw new InvalidOperationException("Settings modal does not fit or receive focus.");
			// A synthetic Escape press is fed straight to the handler, which must close settings
			// and restore focus to the account field.
			using (var escape = new InputEventKey { Pressed = true, Keycode = Key.Escape })
				_UnhandledKeyInput(escape);
			if (_settings.Visible || GetViewport().GuiGetFocusOwner() != _account)
				throw new InvalidOperationException("Settings modal did not close and restore focus.");
			if (Array.Exists(args, arg => arg == "--show-settings"))
			{
				ShowSettings();
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			}
			var capturePath = Option(args, "--capture-path");
			if (capturePath != null)
			{
				if (DisplayServer.GetName() == "headless") throw new InvalidOperationException("Capturing requires a rendered viewport.");
				// Waits until a frame has been drawn so the viewport texture holds the current
				// interface before it is saved as PNG.
				await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
				capturePath = Path.GetFullPath(capturePath);
				Directory.CreateDirectory(Path.GetDirectoryName(capturePath));
				if (GetViewport().GetTexture().GetImage().SavePng(capturePath) != Error.Ok)
					throw new InvalidOperationException("Could not save launcher capture.");
			}
			// The success line reports the target and language, and the tree then quits with the
			// default exit code.
			GD.Print($"LAUNCHER_SMOKE_OK target={_target.ToString().ToLowerInvariant()} language={_language} fields=empty network=unused");
			GetTree().Quit();
		}
		catch (Exception exception)
		{
			GD.PushError("LAUNCHER_SMOKE_FAILED: " + exception.Message);
			GetTree().Quit(1);
		}
	}

	/// <summary>
	/// Accepts "--name value" and "--name=value", and the first match wins. For example,
	/// ["--target=local"] yields "local". A bare "--name" as the last argument is skipped, and null
	/// means absent.
	/// </summary>
	private static string Option(string[] args, string name)
	{
		for (var index = 0; index < args.Length; index++)
		{
			if (args[index] == name && index + 1 < args.Length) return args[index + 1];
			if (args[index].StartsWith(name + "=", StringComparison.Ordinal)) return args[index][(name.Length + 1)..];
		}
		return null;
	}
}
