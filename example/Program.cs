/*
 * The example plays the host's part, the game with its plugin loader, on the stand-in in stubs/:
 * `dotnet run --project example -- [--enemies N] [--boss] [--skin N] [steps]`, with the steps of
 * ../shared/JOBS.md. It loads the mod, spawns the survivor and the enemies, runs the steps in
 * order and ends with a summary of every body and of the player's skill slots.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace MadaraMod.Example
{
    static class Program
    {
        static int Main(string[] args)
        {
            int enemies = 3;
            bool boss = false;
            uint skin = 0;
            var steps = args.ToList();
            for (int i = 0; i < steps.Count; i++)
            {
                if (steps[i] == "--boss") { boss = true; steps.RemoveAt(i--); }
                else if (steps[i] == "--enemies" && i + 1 < steps.Count) { enemies = int.Parse(steps[i + 1]); steps.RemoveRange(i--, 2); }
                else if (steps[i] == "--skin" && i + 1 < steps.Count) { skin = uint.Parse(steps[i + 1]); steps.RemoveRange(i--, 2); }
            }
            // The voice loadout is the profile's before the spawn, wherever the step stands.
            var voice = steps.LastOrDefault(s => s.StartsWith("voice:")) == "voice:en" ? VoiceLoadout.Lang.English : VoiceLoadout.Lang.Japanese;
            Host.Load();
            var host = new Host(enemies, boss, voice, skin);
            foreach (var step in steps)
            {
                Console.WriteLine("== step " + step);
                string[] part = step.Split(':');
                string arg = part.Length > 1 ? part[1] : null;
                switch (part[0])
                {
                    case "m1": case "m2": case "shift": case "r": case "x": case "c": case "jump":
                        host.Press(part[0], arg != null ? F(arg) : 0f); break;
                    case "move": var m = Floats(arg); host.Move(m[0], m[1]); break;
                    case "aim": var a = Floats(arg); host.Aim(new Vector3(a[0], a[1], a[2])); break;
                    case "wait": host.Wait(F(arg)); break;
                    case "hit": host.Hit(arg); break;
                    case "die": host.Die(); break;
                    case "lobby": Host.Lobby(arg == "en" ? VoiceLoadout.Lang.English : VoiceLoadout.Lang.Japanese); break;
                    case "keys": Host.Keys(); break;
                    case "bind": var b = arg.Split('='); Host.Bind(b[0], b[1]); break;
                    case "voice": break;
                    case "ai": host.Ai(); break;
                    default: Console.Error.WriteLine("unknown step " + step); return 2;
                }
            }
            // The run goes on for a second after the last step, so that what the steps started
            // (a held button's release, a counter's blast, a death) lands before the summary.
            host.Wait(1f);
            Console.WriteLine("== summary");
            host.Summary();
            return 0;
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static float[] Floats(string s) => s.Split(',').Select(F).ToArray();
    }
}
