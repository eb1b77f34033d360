// Stand-in for Google's OAuth 2.0 sign-in service and the Gmail REST server, for tests and local runs only.

namespace GoogleServer;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: GoogleServer <mailbox folder> [port]");
            return 2;
        }
        var port = args.Length > 1 ? int.Parse(args[1]) : 0;
        using var server = new GoogleServer(args[0], port);
        Console.WriteLine(server.Url);

        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }
}
