/*
 * The start: a short console program that does the host's part and no more. It loads the mod's
 * plugin the way BepInEx does, starts the stand-in world with the local player on flat ground,
 * then runs frames in real time and reads standard input. A plain line is typed into the game's
 * console; a line starting with '/' is the player's hands and eyes (see Help below). Console
 * output, messages and the log go to standard output. With --speed N game time runs N times faster.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace ValhallaGauntlet.Example
{
    /// <summary>The host: plugin loading, the world, the frame loop and the player's input.</summary>
    internal static class Program
    {
        private const float FrameSeconds = 1f / 30f;

        private const string Help = "Type console commands (arena build, arena start 3 hard, …) or: /use [alt] <name>, " +
                                    "/walk <metres>, /attack [name], /key <KeyCode>, /click <text>, /screen, /wait <seconds>, /quit";

        private static int Main(string[] args)
        {
            int speed = 1;
            int at = Array.IndexOf(args, "--speed");
            if (at >= 0 && (at + 1 >= args.Length || !int.TryParse(args[at + 1], out speed) || speed < 1))
            {
                System.Console.Error.WriteLine("usage: Example [--speed N]   (N a whole number, 1 or more)");
                return 2;
            }

            // BepInEx finds the [BepInPlugin] class in the mod's assembly and adds it to a new
            // GameObject; the plugin's Awake then binds its settings and patches the game.
            Type plugin = Assembly.Load("ValhallaGauntlet").GetTypes()
                .First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            Chainloader.LoadPlugin(plugin);
            GameWorld.Start();
            System.Console.WriteLine(Help);

            // Standard input is read on its own thread so that frames keep running while the
            // player thinks; a closed input ends the program once the lines read are done.
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = System.Console.ReadLine()) != null)
                {
                    lines.Add(line);
                }

                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            var clock = Stopwatch.StartNew();
            long frames = 0;
            float waitUntil = 0f;
            while (true)
            {
                if (Time.time >= waitUntil)
                {
                    if (lines.TryTake(out string line))
                    {
                        if (!Do(line.Trim(), ref waitUntil))
                        {
                            break;
                        }
                    }
                    else if (lines.IsCompleted)
                    {
                        break;
                    }
                }

                for (int i = 0; i < speed; i++)
                {
                    EngineLoop.Step(FrameSeconds);
                }

                // Real time: each frame waits for its turn, so one game second takes 1/speed seconds.
                frames++;
                int ahead = (int)(frames * FrameSeconds * 1000 - clock.ElapsedMilliseconds);
                if (ahead > 0)
                {
                    Thread.Sleep(ahead);
                }
            }

            GameWorld.Stop();
            return 0;
        }

        /// <summary>Carries out one line of input; false ends the program.</summary>
        private static bool Do(string line, ref float waitUntil)
        {
            if (line.Length == 0)
            {
                return true;
            }

            if (line[0] != '/')
            {
                global::Console.instance.TryRunCommand(line);
                return true;
            }

            string[] words = line.Substring(1).Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
            string verb = words.Length > 0 ? words[0].ToLowerInvariant() : "";
            string rest = words.Length > 1 ? words[1].Trim() : "";
            switch (verb)
            {
                case "quit":
                    return false;
                case "wait":
                    if (float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
                    {
                        waitUntil = Time.time + seconds;
                    }
                    else
                    {
                        System.Console.WriteLine("usage: /wait <seconds>");
                    }

                    break;
                case "use":
                    bool alt = rest.StartsWith("alt ", StringComparison.OrdinalIgnoreCase);
                    Hands.Use(alt ? rest.Substring(4).Trim() : rest, alt);
                    break;
                case "walk":
                    if (float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float metres))
                    {
                        Hands.Walk(metres);
                    }
                    else
                    {
                        System.Console.WriteLine("usage: /walk <metres>");
                    }

                    break;
                case "attack":
                    Hands.Attack(rest);
                    break;
                case "key":
                    if (Enum.TryParse(rest, true, out KeyCode key))
                    {
                        ZInput.PressKey(key);
                    }
                    else
                    {
                        System.Console.WriteLine("No such key: " + rest);
                    }

                    break;
                case "click":
                    Hands.Click(rest);
                    break;
                case "screen":
                    Hands.Screen();
                    break;
                default:
                    System.Console.WriteLine(Help);
                    break;
            }

            return true;
        }
    }
}
