// The start: loads the plug-in into a stand-in game and plays the typed commands. `-- client` plays a client.
using StandaloneDefibrillator.Example;

var host = new Host(args.Contains("client"));
Console.Write(Host.Commands);
for (string? line; (line = Console.ReadLine()) != null;)
    Console.Write(host.Run(line));
