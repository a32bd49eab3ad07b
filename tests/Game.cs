/*
 * Test support: the plugin loads once per test run, through the example's host, with its config in
 * a fresh folder that already holds two edited values (as a player's edits would be); tests run one
 * at a time because the engine is one process-wide loop. Run captures what the host prints.
 */
using System;
using System.IO;
using BepInEx;
using MadaraMod.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MadaraMod.Tests
{
    static class Game
    {
        public static string ConfigFile { get; private set; }
        /// <summary>What the loader and the content loading printed.</summary>
        public static string LoadLog { get; private set; }

        public static void Start()
        {
            if (LoadLog != null) return;
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "madara-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Paths.ConfigPath);
            ConfigFile = Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg");
            File.WriteAllText(ConfigFile, "[M1 Battlefield Martial Arts]\nHit 1 damage = 5\n\n[Wall Run]\nSpeed at base movement = 40\n\n"
                + "[Extra skill keys (managed automatically)]\nProfile remembered = V,B\n");
            UnityEngine.Random.InitState(7);
            LoadLog = Run(Host.Load);
        }

        /// <summary>Runs the action and returns what it printed (the log and the stand-in's trace).</summary>
        public static string Run(Action action)
        {
            var old = Console.Out;
            var w = new StringWriter();
            Console.SetOut(w);
            try { action(); }
            finally { Console.SetOut(old); }
            return w.ToString();
        }
    }
}
