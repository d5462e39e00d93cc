// Stand-in for an outside SMS gateway: starts SmsGatewayServer on 127.0.0.1 until Ctrl+C.
// Usage: mono SmsGateway.exe [--port 5055] [--user school] [--pass secret] [--balance 100]
namespace PriroNor.Stubs.SmsGateway;

internal static class Program
{
    private static void Main(string[] args)
    {
        string Option(string name, string fallback)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }

        using var server = new SmsGatewayServer(
            int.Parse(Option("--port", "5055")), Option("--user", "school"), Option("--pass", "secret"),
            int.Parse(Option("--balance", "100")));
        server.Start();
        Console.WriteLine($"SMS gateway stand-in on {server.BaseAddress} — e.g. {server.BaseAddress}api/sendsms?user={{user}}&pass={{pass}}&to={{to}}&message={{msg}}&sender={{sender}}");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }
}
