// Stands in for Sybevel's update server; see UpdateServer.cs.
// Usage: UpdateServer <installer-file> <version> [port, default 5080] [notes]
namespace Sybevel.Stubs.UpdateServer;

internal static class ServerMain
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: UpdateServer <installer-file> <version> [port] [notes]");
            return 2;
        }

        await using var server = await UpdateServer.StartAsync(
            args[0], args[1], args.Length > 2 ? int.Parse(args[2]) : 5080, args.Length > 3 ? args[3] : null);
        Console.WriteLine($"Serving Sybevel {args[1]}. Start Sybevel with SYBEVEL_UPDATE_URL={server.ManifestUrl}");
        await server.WaitForShutdownAsync();
        return 0;
    }
}
