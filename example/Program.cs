// The host's part: starts a stand-in world as host, loads the plug-ins as BepInEx would and runs
// Unity's frame loop on typed commands, one a line, from standard input or the file named first.
// The second argument is the BepInEx folder (default ./run/BepInEx).
using System;
using System.IO;

var input = args.Length > 0 && args[0] != "-" ? new StreamReader(args[0]) : System.Console.In;
BepInEx.Bootstrap.Chainloader.Start(args.Length > 1 ? args[1] : "run/BepInEx",
    typeof(ExpandWorld.Prefab.EWP).Assembly, typeof(UIScriptingForEWP.Plugin).Assembly);
StandIn.World.Start();
StandIn.Engine.Frame();
for (string line; (line = input.ReadLine()) != null && line.Trim() != "quit";)
    System.Console.Write(StandIn.Engine.Command(line));
