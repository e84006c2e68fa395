// Usage: example <server-url> <device-id> <device-token>
// Keeps one device connected until Enter or Ctrl+C, and reports each "Say" it receives.
using Evtelix.DeviceControl;

DeviceControlClient client;
try
{
    client = new DeviceControlClient(
        new DeviceConnectionOptions
        {
            ServerUrl = args.ElementAtOrDefault(0) ?? "",
            DeviceId = args.ElementAtOrDefault(1) ?? "",
            DeviceToken = args.ElementAtOrDefault(2) ?? "",
        },
        state => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {state}"),
        null, new SayFeature());
}
catch (ArgumentException error)
{
    Console.Error.WriteLine(error.Message);
    return 1;
}

using var stopping = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopping.Cancel(); };
var running = client.RunAsync(stopping.Token);
// Enter stops it; a closed input (run in the background) leaves Ctrl+C.
_ = Task.Run(() => { if (Console.ReadLine() is not null) stopping.Cancel(); });
await running;
return 0;

sealed class SayFeature : DeviceControlFeature
{
    public override IDisposable Register(DeviceControlConnection connection)
        => connection.On<string>("Say", text =>
        {
            connection.Report("Say：" + text);
            return Task.CompletedTask;
        });
}
