namespace Alsanor.Launcher;

/// <summary>The login server a sign-in goes to: the public one, or the developer server on this machine.</summary>
public enum LaunchTarget { Production, Local }

/// <summary>The steps that LauncherService.RunAsync reports while it signs in and starts the game.</summary>
public enum LaunchProgress { Preparing, Connecting, Authenticated }
