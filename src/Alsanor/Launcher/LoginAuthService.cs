namespace Alsanor.Launcher;

public sealed class LoginAuthService(LoginEndpoint endpoint, RememberedSessionStore? store)
{
    public Task<AuthenticatedLogin> SignInAsync(string account, string password, bool remember, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<AuthenticatedLogin> ResumeAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<bool> RevokeAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
}
