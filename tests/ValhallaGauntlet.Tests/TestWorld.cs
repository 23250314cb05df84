/*
 * The tests' host, doing what the start program does: the plugin is loaded once per test process
 * the way BepInEx loads it (its Harmony patches stay for the process), and each test starts a new
 * stand-in world with a new character, types into the game's console and steps game time in fixed
 * frames, reading back what reached standard output.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The world, the plugin and the console are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValhallaGauntlet.Tests
{
    /// <summary>Loads the plugin, starts worlds, runs console lines and steps frames.</summary>
    internal static class TestWorld
    {
        /// <summary>One frame of game time, the start program's frame.</summary>
        public const float Frame = 1f / 30f;

        /// <summary>The plugin's config file for this test process.</summary>
        public static readonly string ConfigPath =
            Path.Combine(Path.GetTempPath(), "vg-tests-" + Environment.ProcessId, "plugin.cfg");

        private static BaseUnityPlugin plugin;
        private static StringWriter output;

        /// <summary>What loading the plugin printed.</summary>
        public static string LoadOutput { get; private set; }

        /// <summary>The loaded plugin (loaded on first use).</summary>
        public static BaseUnityPlugin Plugin
        {
            get
            {
                if (!plugin)
                {
                    Type type = typeof(ValhallaGauntletPlugin).Assembly.GetTypes()
                        .First(t => t.GetCustomAttribute<BepInPlugin>() != null);
                    plugin = Capture(() => Chainloader.LoadPlugin(type, ConfigPath), out string printed);
                    LoadOutput = printed;
                }

                return plugin;
            }
        }

        /// <summary>Starts a new world with a new character and lets it settle for a few frames.</summary>
        public static void Start()
        {
            _ = Plugin;
            Capture(() =>
            {
                GameWorld.Stop();
                GameWorld.NewProfile();
                GameWorld.Start();
                return 0;
            }, out _);
            Step(0.2f);
        }

        /// <summary>Types a line into the game's console and lets a frame pass; returns what was printed.</summary>
        public static string Run(string line)
        {
            Capture(() => { global::Console.instance.TryRunCommand(line); return 0; }, out string printed);
            return printed + Step(Frame);
        }

        /// <summary>Lets the given game time pass; returns what was printed meanwhile.</summary>
        public static string Step(float seconds)
        {
            Capture(() =>
            {
                for (float t = 0f; t < seconds - 1e-4f; t += Frame)
                {
                    EngineLoop.Step(Frame);
                }

                return 0;
            }, out string printed);
            return printed;
        }

        /// <summary>Steps frames until the condition holds or the time is up; returns what was printed.</summary>
        public static string StepUntil(Func<bool> done, float seconds)
        {
            string printed = "";
            for (float t = 0f; t < seconds && !done(); t += Frame)
            {
                printed += Step(Frame);
            }

            return printed;
        }

        /// <summary>Every text on screen, one a line, as the start program's /screen shows them.</summary>
        public static string Screen() => string.Join("\n", UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None)
            .Where(t => t.enabled && t.gameObject.activeInHierarchy && !string.IsNullOrWhiteSpace(t.text)).Select(t => t.text));

        /// <summary>Runs a call with standard output caught; nested calls share one capture.</summary>
        public static T Capture<T>(Func<T> call, out string printed)
        {
            if (output != null)
            {
                printed = "";
                return call();
            }

            TextWriter original = System.Console.Out;
            output = new StringWriter();
            System.Console.SetOut(output);
            try
            {
                return call();
            }
            finally
            {
                System.Console.SetOut(original);
                printed = output.ToString();
                output = null;
            }
        }
    }
}
