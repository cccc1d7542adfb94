namespace VeldaLia.Services;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // The client's Collect diagnostics button starts the service's exe elevated with this flag.
        if (args.Contains("--collect-diagnostics"))
        {
            Console.WriteLine(await DiagnosticsCollector.CollectAsync(DateTime.Now).ConfigureAwait(false));
            return 0;
        }
        return 0;
    }
}
