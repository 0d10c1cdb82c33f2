/*
 * Validates a launch request and checks that the Godot project, the bootstrap executable and the
 * Godot executable exist. For the Local target it first starts a development server, then signs in
 * and hands the login to GameBootstrap. Server readiness is tracked per instance, so the start
 * script runs only until it succeeds once or InvalidateLocalServer resets the flag. The script
 * runs under pwsh or bash with its output streamed to the console, and it has a 20-minute limit.
 */
using System.Diagnostics;
using System.Net;

namespace Alsanor.Launcher;

public sealed record LaunchRequest(LaunchTarget Target,string User,string Password,string Language="en")
{
    /// <summary>
    /// The record's generated ToString would print User and Password, so this override shows only
    /// Target.
    /// </summary>
    public override string ToString()=>$"LaunchRequest {{ Target = {Target}, Credentials = [redacted] }}";
}
public sealed class LauncherService
{
    bool _localServerReady;
    /// <summary>
    /// Local uses loopback with development plaintext. Other targets use ALSANOR_LOGIN_ADDRESS when
    /// it is non-empty, otherwise a fixed default, and IPAddress.Parse throws on a malformed value.
    /// Ports are 6900 for login and 6121 for characters.
    /// </summary>
    internal static LoginAuthService Authentication(LaunchTarget target,RememberedSessionStore? store=null)=>new(new LoginEndpoint(target,IPAddress.Parse(target==LaunchTarget.Local?"127.0.0.1":Environment.GetEnvironmentVariable("ALSANOR_LOGIN_ADDRESS") is {Length:>0} address?address:"203.0.113.10"),6900,6121,null,target==LaunchTarget.Local),store);

    public async Task RunAsync(LaunchRequest request,string clientRoot,string godotExecutable,Action<LaunchProgress>? progress=null,CancellationToken cancellationToken=default)
    {
        if(!Enum.IsDefined(request.Target)||!LauncherHandoff.ValidLanguage(request.Language)||!LauncherHandoff.ValidCredential(request.User)||!LauncherHandoff.ValidCredential(request.Password))
            throw new ArgumentException("Invalid sign-in request.");
        progress?.Invoke(LaunchProgress.Preparing);
        clientRoot=Path.GetFullPath(clientRoot);
        var bootstrap=Path.GetFullPath(Path.Combine(clientRoot,"../launcher/Bootstrap/bin/Debug/net10.0/",OperatingSystem.IsWindows()?"Alsanor.Bootstrap.exe":"Alsanor.Bootstrap"));
        if(!File.Exists(Path.Combine(clientRoot,"project.godot"))||!File.Exists(bootstrap)||!File.Exists(godotExecutable))
            throw new IOException("Game startup is not prepared. Run the launcher build command.");
        if(request.Target==LaunchTarget.Local)await PrepareLocalServerAsync(clientRoot,cancellationToken);
        progress?.Invoke(LaunchProgress.Connecting);
        // Sign-in starts with the credentials first, then the local request is replaced by a copy
        // with both fields emptied before the await.
        var signIn=Authentication(request.Target).SignInAsync(request.User,request.Password,false,cancellationToken);request=request with{User="",Password=""};
        // Disposing the login at the end zeroes its CharacterProof, which is why the session gets
        // its own array from ToArray.
        using var login=await signIn;
        using var session=new GameSession(request.Target,login.AccountId,login.LoginId1,login.LoginId2,login.Sex,login.CharacterPort,login.CharacterProof.ToArray(),request.Language);
        await GameBootstrap.PrepareAsync(session,clientRoot,godotExecutable,bootstrap,cancellationToken);
        progress?.Invoke(LaunchProgress.Authenticated);
    }

    /// <summary>Starts the developer server once.</summary>
    public async Task PrepareLocalServerAsync(string clientRoot,CancellationToken token)
    {
        // A later call returns at once after one successful start.
        if(_localServerReady)return;
        var markerFile=Environment.GetEnvironmentVariable("ALSANOR_DEV_SERVER_MARKER");
        if(!string.IsNullOrEmpty(markerFile))File.WriteAllText(markerFile,"local\n");
        // The flag is set only after the script exits with code 0, so a failed or cancelled start
        // is retried on the next call.
        await StartLocalServerAsync(Path.GetFullPath(clientRoot),token);_localServerReady=true;
    }
    public void InvalidateLocalServer()=>_localServerReady=false;

    static async Task StartLocalServerAsync(string clientRoot,CancellationToken token)
    {
        var windows=OperatingSystem.IsWindows();
        var script=Path.GetFullPath(Path.Combine(clientRoot,windows?"../server/tools/local-server.ps1":"tools/start-server.sh"));
        var start=new ProcessStartInfo(windows?"pwsh":"bash"){WorkingDirectory=clientRoot,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
        // Windows runs local-server.ps1 with "start -Build", and other systems run start-server.sh
        // with "--build".
        if(windows){start.ArgumentList.Add("-NoProfile");start.ArgumentList.Add("-File");}start.ArgumentList.Add(script);
        if(windows){start.ArgumentList.Add("start");start.ArgumentList.Add("-Build");}else start.ArgumentList.Add("--build");LauncherHandoff.CleanEnvironment(start);
        using var process=Process.Start(start)??throw new InvalidOperationException();
        // This token fires on caller cancellation or after 20 minutes, whichever comes first.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromMinutes(20));
        var output=process.StandardOutput.BaseStream.CopyToAsync(Console.OpenStandardOutput(),timeout.Token);
        var errors=process.StandardError.BaseStream.CopyToAsync(Console.OpenStandardError(),timeout.Token);
        // After exit, the output copies get up to 2 seconds to drain, then they are cancelled
        // either way.
        try{await process.WaitForExitAsync(timeout.Token);try{await Task.WhenAll(output,errors).WaitAsync(TimeSpan.FromSeconds(2));}
        catch(OperationCanceledException){}
        catch(TimeoutException){}
        finally{timeout.Cancel();}}
        catch{try{if(!process.HasExited)process.Kill(true);}catch(InvalidOperationException){}throw;}
        if(process.ExitCode!=0)throw new InvalidOperationException();
    }
}
