// The host's part around the stand-in game: sets BepInEx's paths under the root folder given as the argument,
// loads the plug-in, and the stand-ins of the add-on mods that have plug-ins, onto a manager object as BepInEx's
// loader does (so each Awake runs), then plays the player from commands on standard input, one a line, until the
// input ends:
//   host            host a game (in orbit on day 0)
//   wait SECONDS    run the game for that many seconds of game time, in 0.05 s frames, without sleeping
//   lever           pull the ship's lever, when it can be used
//   f10             press Ctrl+Shift+F10 for one frame
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using StandIn;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

const float FrameSeconds = 0.05f;
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Example ROOT   (the BepInEx root folder; commands come on standard input)");
    return 2;
}
Paths.BepInExRootPath = Path.GetFullPath(args[0]);
Directory.CreateDirectory(Paths.BepInExRootPath);
World.Launch();
var manager = new GameObject("BepInEx_Manager");
foreach (var type in new[] { typeof(OddsDump.Plugin), typeof(BaseUnityPlugin) }.SelectMany(t => t.Assembly.GetTypes()))
    if (type.GetCustomAttribute<BepInPlugin>() != null) manager.AddComponent(type);

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    switch (words[0])
    {
        case "host":
            if (NetworkManager.Singleton == null) World.Host();
            else Console.WriteLine("already hosting");
            break;
        case "wait" when words.Length == 2 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds):
            for (int i = (int)Math.Round(seconds / FrameSeconds); i > 0; i--) Engine.Frame(FrameSeconds);
            break;
        case "lever":
            var lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
            if (lever == null || !lever.triggerScript.interactable) { Console.WriteLine("the lever can't be used now"); break; }
            lever.LeverAnimation();
            lever.PullLever();
            break;
        case "f10":
            var kb = Keyboard.current;
            var keys = new[] { kb.ctrlKey, kb.shiftKey, kb.f10Key };
            foreach (var key in keys) key.Set(true);
            Engine.Frame(FrameSeconds);
            foreach (var key in keys) key.Set(false);
            break;
        default:
            Console.WriteLine("unknown command: " + line + " (host, wait SECONDS, lever, f10)");
            break;
    }
}
return 0;
