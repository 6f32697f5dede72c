// Starts the local relay (stand-in for Supabase Realtime) on loopback and prints the settings that
// point the agent at it. Usage: dotnet run --project stubs/Relay [-- port]; the default port is
// 54321, where `supabase start` would put it.
using Lorvalor.Relay;

using var relay = new LocalRelay();
var url = await relay.StartAsync(args.Length > 0 ? int.Parse(args[0]) : 54321);
Console.WriteLine($"LORVALOR_RELAY_URL={url}");
Console.WriteLine("LORVALOR_RELAY_KEY=local");
Console.WriteLine("Ctrl+C stops the relay.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
