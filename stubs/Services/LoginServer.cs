namespace Alsanor.Stubs;

static class LoginServer
{
    public static Task<int> RunAsync(string[] args) => throw new NotImplementedException();
}
