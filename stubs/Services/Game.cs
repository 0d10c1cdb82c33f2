namespace Alsanor.Stubs;

static class Game
{
    public static Task<int> RunAsync(string[] args) => throw new NotImplementedException();
    public static Task<int> VerifyAsync(string[] args) => throw new NotImplementedException();
}
