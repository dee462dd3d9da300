// Stand-in for the Windows tray (src/Tew.Agent) where there is no Windows desktop: starts the same
// TewAgent and prints what the pairing screen shows. Usage: dotnet run --project stubs/agent -- SYNC_DIR STATE_DIR
using System.Runtime.InteropServices;
using Tew;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: agent SYNC_DIR STATE_DIR");
    return 2;
}

await using var agent = new TewAgent(new AgentPaths(args[0], args[1]), Environment.MachineName, true, true);
await agent.StartAsync(agent.Identity.File.Port, true);
agent.Identity.PairedChanged += () =>
{
    if (agent.Identity.Paired is { } phone) Console.WriteLine($"Paired with {phone.DeviceName}");
};

void ShowLink() => Console.WriteLine(NetInfo.PrimaryIPv4() is { } address ? agent.NewPairingLink(address) : "No network found");

ShowLink();
var stop = new TaskCompletionSource();
using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
_ = Task.Run(() =>
{
    while (Console.ReadLine() is not null) ShowLink(); // Enter: a new code; the end of input stops nothing
});
await stop.Task;
return 0;
