// Stand-in for a BluOS amplifier (a device): serves its HTTP API on 127.0.0.1 and advertises it
// by mDNS. Run it inside the private network namespace of the README.
using BluOSPlayer;

using var player = new StandInPlayer(args.Length > 0 ? args[0] : "Living Room");
Console.WriteLine($"{player.Name} serves {player.Endpoint} and advertises _musc._tcp; Ctrl+C stops it.");
await Task.Delay(Timeout.Infinite);
