// Stand-in for the game's start: the example host that runs one round of a level file with the plug-in loaded.
// Usage: GameHost LEVELFILE [--host PORT | --client PORT]
using System;
using GameStandIn;

if (args.Length < 1)
{
    Console.WriteLine("Usage: GameHost LEVELFILE [--host PORT | --client PORT]");
    return 1;
}
Role role = Role.Single;
int port = 0;
if (args.Length >= 3)
{
    role = args[1] == "--client" ? Role.Client : Role.Host;
    port = int.Parse(args[2]);
}
var session = new Session(LevelFile.Load(args[0]));
session.Begin(role, port);
session.Run(role != Role.Single);
session.End();
return 0;
