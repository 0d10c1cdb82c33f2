namespace Alsanor.Stubs;

static class SelfUpdater
{
    public static Task<int> RunAsync(string[] args) => throw new NotImplementedException();
}
