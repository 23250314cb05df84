/*
 * Handles the console command that drives the arena challenge, with subcommands for building the
 * arena, running waves, tuning the next wave and listing game content. Run reads the first
 * argument as the subcommand and hands the remaining tokens to the shared GauntletRun instance,
 * the arena builder, the portal, the perk panel or the HUD. Most of these calls return a message,
 * and Print sends it to the in-game console when one exists and always writes it to the log. The
 * items and pieces listings read the game's loaded prefab tables, so they only work once a world
 * is loaded. For pieces, the listing also measures each piece's collider extents relative to its
 * pivot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValhallaGauntlet.Arena;
using ValhallaGauntlet.Armory;
using ValhallaGauntlet.Run;
using ValhallaGauntlet.Ui;

namespace ValhallaGauntlet
{
    /// <summary>The "arena" console command: build/rebuild/clear, info, and the wave engine.</summary>
    internal class ArenaCommand : ConsoleCommand
    {
        /// <summary>
        /// The word typed after the console prompt; every subcommand below is its first argument.
        /// </summary>
        public override string Name => "arena";

        /// <summary>
        /// Run prints this text for any subcommand it does not recognise.
        /// </summary>
        public override string Help =>
            "Valhalla Gauntlet: " +
            "build (arena around you, armory the way you face) | " +
            "rebuild (in place, with the current layout) | " +
            "clear | info | portal [remove] (the far end of the armory's portal, a few metres ahead of you) | " +
            "start [wave] [easy|normal|hard] | stop | skip | status | score (the last run's score) | " +
            "difficulty [easy|normal|hard] (for runs started without one) | " +
            "perks (yours, and what's on offer) | perk <1-3|name> (pick one, between waves) | " +
            "perk give <name> (host, for testing) | " +
            "bots [count] (stand-in fighters for the next run) | " +
            "chain [none] (harpoon the next wave together) | " +
            "curse [name|random|none] (curse the next wave, or list the curses) | " +
            "trap [spikes|vent|log|random|none] (add a trap to the next wave, or list the traps) | " +
            "restore (get back gear a run put aside, if it didn't come back) | " +
            "plan [wave] [easy|normal|hard] | items [filter] | pieces [filter]";

        /// <summary>
        /// Jotunn offers these words as completions for the first argument. The "traps" alias
        /// accepted by Run is not among them.
        /// </summary>
        public override List<string> CommandOptionList()
        {
            return new List<string>
            {
                "build", "rebuild", "clear", "portal", "info", "start", "stop", "skip", "status", "score", "difficulty", "perks",
                "perk", "bots", "curse", "chain", "trap", "restore", "plan", "items", "pieces"
            };
        }

        public override void Run(string[] args)
        {
            // With no arguments the command behaves as "arena status". Only the subcommand is
            // lower-cased; later tokens keep their case.
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "status";
            string arg = args.Length > 1 ? args[1] : null;
            GauntletRun run = GauntletRun.Instance;

            switch (sub)
            {
                case "build":
                    ArenaBuilder.Build();
                    break;

                case "rebuild":
                    ArenaBuilder.Rebuild();
                    break;

                case "clear":
                    ArenaBuilder.Clear();
                    break;

                case "portal":
                    // Only an exact "remove" in the second token (any case) removes the portal;
                    // any other word, or none, places it.
                    Print(arg != null && arg.ToLowerInvariant() == "remove" ? ArenaPortal.Remove() : ArenaPortal.Place());
                    break;

                case "bots":
                    Print(run.SetBots(arg));
                    break;

                case "curse":
                    // Every token after "curse" is rejoined with single spaces, so multi-word
                    // names arrive whole. A bare "arena curse" passes null.
                    Print(run.CurseNextWave(args.Length > 1 ? string.Join(" ", args.Skip(1).ToArray()) : null));
                    break;

                case "chain":
                    Print(run.HarpoonNextWave(arg));
                    break;

                case "traps":
                case "trap":
                    // "traps" and "trap" share this branch, and the tokens are rejoined the same
                    // way as for curses.
                    Print(run.TrapNextWave(args.Length > 1 ? string.Join(" ", args.Skip(1).ToArray()) : null));
                    break;

                case "restore":
                    Print(RunSnapshot.RestoreCommand());
                    break;

                case "info":
                    ArenaBuilder.Info();
                    break;

                case "start":
                    // Wave and difficulty are found anywhere after "start", so "start hard 5" and
                    // "start 5 hard" both start wave 5 on Hard.
                    Print(run.StartRun(ParseWave(args), ParseDifficulty(args)));
                    break;

                case "stop":
                    Print(run.StopRun());
                    break;

                case "skip":
                    Print(run.Skip());
                    break;

                case "status":
                    Print(run.Status());
                    break;

                case "score":
                    Print(GauntletHud.ToggleScore());
                    break;

                case "perks":
                    Print(PerkPanel.Command(null));
                    break;

                case "perk":
                    if (arg != null && arg.ToLowerInvariant() == "give")
                    {
                        // Here the name starts after "give", so "perk give iron skin" passes "iron
                        // skin"; with nothing after "give", null is passed.
                        Print(run.GivePerk(args.Length > 2 ? string.Join(" ", args.Skip(2).ToArray()) : null));
                    }
                    else
                    {
                        // A number or name is passed through joined; with no argument, null gives
                        // the same listing as "perks".
                        Print(PerkPanel.Command(args.Length > 1 ? string.Join(" ", args.Skip(1).ToArray()) : null));
                    }
                    break;

                case "difficulty":
                    Print(SetDifficulty(ParseDifficulty(args)));
                    break;

                case "plan":
                    // Previewing needs the scene's prefabs, so the command refuses before a world
                    // is loaded.
                    if (ZNetScene.instance == null)
                    {
                        Print("Load a world first.");
                        break;
                    }

                    int planWave = ParseWave(args);
                    // The preview counts the local player plus any bots set for the next run. For
                    // example, 2 bots preview a wave for 3 fighters.
                    int planPlayers = 1 + run.BotCount;
                    Difficulty? planDifficulty = ParseDifficulty(args);
                    Print(GauntletRun.Preview(planWave, planPlayers,
                        planDifficulty ?? GauntletConfig.DefaultDifficulty.Value));
                    break;

                case "items":
                    ListItems(arg);
                    break;

                case "pieces":
                    ListPieces(arg);
                    break;

                default:
                    Print(Help);
                    break;
            }
        }

        private static int ParseWave(string[] args)
        {
            foreach (string extra in args.Skip(1))
            {
                // The first token that parses as a positive int wins. "0", "-3", words and values
                // too large for an int are skipped, and if none qualifies the wave is 1.
                if (int.TryParse(extra, out int number) && number > 0)
                {
                    return number;
                }
            }

            return 1;
        }

        /// <summary>"easy" | "normal" | "hard" anywhere after the command, or null if absent.</summary>
        private static Difficulty? ParseDifficulty(string[] args)
        {
            // The first difficulty word wins, so "start hard easy" gives Hard; tokens are compared
            // lower-cased.
            foreach (string extra in args.Skip(1))
            {
                switch (extra.ToLowerInvariant())
                {
                    case "easy":
                        return Difficulty.Easy;
                    case "normal":
                        return Difficulty.Normal;
                    case "hard":
                        return Difficulty.Hard;
                }
            }

            return null;
        }

        internal static string DescribeDifficulty(Difficulty difficulty)
        {
            switch (difficulty)
            {
                case Difficulty.Easy:
                    // The "0%" format scales by 100, so a size factor of 0.5 prints as "50%".
                    return "Easy waves have " + GauntletConfig.SizeFor(Difficulty.Easy).ToString("0%") + " of Normal's creatures, in smaller groups.";
                case Difficulty.Hard:
                    // The "0.##" format keeps at most two decimals, so 1.5 prints "1.5" and 2
                    // prints "2".
                    return "Hard waves have " + GauntletConfig.SizeFor(Difficulty.Hard).ToString("0.##") + " times as many creatures, in bigger groups.";
                default:
                    // Normal is the baseline, so it has no description. SetDifficulty trims the
                    // space this leaves behind.
                    return "";
            }
        }

        private static string SetDifficulty(Difficulty? difficulty)
        {
            // With no difficulty named, the command only reports the current default and how to
            // change it; nothing is written.
            if (difficulty == null)
            {
                return "Runs start on " + GauntletConfig.DefaultDifficulty.Value + " unless 'arena start' says otherwise (arena start easy). " +
                       "Change it with: arena difficulty <easy|normal|hard>. " +
                       DescribeDifficulty(Difficulty.Easy) + " " + DescribeDifficulty(Difficulty.Hard);
            }

            if (!ZNet.instance || !ZNet.instance.IsServer())
            {
                return "Only the host can set the difficulty.";
            }

            // This writes the config entry, so the change applies to runs started later without a
            // difficulty.
            GauntletConfig.DefaultDifficulty.Value = difficulty.Value;
            GauntletRun run = GauntletRun.Instance;
            // An instance that exists and is running on another difficulty keeps it; the note
            // tells the player so.
            string midRun = run && run.IsActive && run.Difficulty != difficulty.Value
                ? " This run stays on " + run.Difficulty + "."
                : "";

            // The trim removes the trailing space left when the description is empty. For example,
            // setting Normal gives "Runs now start on Normal."
            return ("Runs now start on " + difficulty.Value + "." + midRun + " " + DescribeDifficulty(difficulty.Value))
                .TrimEnd();
        }

        private static void ListItems(string filter)
        {
            // An empty item table is treated the same as none, since there would be nothing to
            // list.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0)
            {
                Print("Load a world first.");
                return;
            }

            List<string> lines = new List<string>();
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                // Null prefabs and prefabs without an ItemDrop are skipped, so only real items are
                // listed.
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (!drop)
                {
                    continue;
                }

                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                string line = prefab.name + " | " + Localize(shared.m_name) + " | " + shared.m_itemType;
                // The filter is matched case-insensitively against the whole composed line. A
                // filter can therefore hit the prefab name, the localized name or the item type.
                if (string.IsNullOrEmpty(filter) || line.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    lines.Add(line);
                }
            }

            lines.Sort(StringComparer.OrdinalIgnoreCase);
            Print(lines.Count + " item(s): prefab | name | type");
            foreach (string line in lines)
            {
                Print(line);
            }

            // Armory items the loaded game lacks are reported only on an unfiltered listing, so a
            // filtered search stays to the point.
            List<string> missing = ArmoryStock.MissingItems();
            if (string.IsNullOrEmpty(filter) && missing.Count > 0)
            {
                Print("Armory items the game doesn't have: " + string.Join(", ", missing));
            }
        }

        private static void ListPieces(string filter)
        {
            if (ZNetScene.instance == null)
            {
                Print("Load a world first.");
                return;
            }

            List<string> lines = new List<string>();
            // Only scene prefabs with a Piece component count as build pieces.
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (!prefab)
                {
                    continue;
                }

                Piece piece = prefab.GetComponent<Piece>();
                if (!piece)
                {
                    continue;
                }

                WearNTear wnt = prefab.GetComponent<WearNTear>();
                // Pieces without WearNTear show "-" for material. The bounds come from
                // DescribeBounds, so the size appears in the text the filter matches.
                string line = prefab.name + " | " + Localize(piece.m_name) + " | " + piece.m_category
                              + " | " + (wnt ? wnt.m_materialType.ToString() : "-") + " | " + DescribeBounds(prefab);
                if (string.IsNullOrEmpty(filter) || line.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    lines.Add(line);
                }
            }

            lines.Sort(StringComparer.OrdinalIgnoreCase);
            Print(lines.Count + " piece(s): prefab | name | category | material | collider bounds (min..max, relative to the pivot)");
            foreach (string line in lines)
            {
                Print(line);
            }
        }

        /// <summary>
        ///     A prefab's non-trigger collider extents in its own local space (so vertical offsets mean its own
        ///     height above its pivot).
        ///
        ///     BoxColliders use their stored size; MeshColliders use their sharedMesh bounds.
        /// </summary>
        internal static string DescribeBounds(GameObject prefab)
        {
            Bounds? bounds = null;
            // Bring each collider's corners into the prefab's own local space, then accumulate.
            Matrix4x4 rootFromWorld = prefab.transform.worldToLocalMatrix;

            // Passing true also includes colliders on inactive children.
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (collider.isTrigger)
                {
                    continue;
                }

                Bounds localBounds;
                if (collider is BoxCollider box)
                {
                    // A box's center and size are in the collider's own transform space, like a
                    // mesh's bounds.
                    localBounds = new Bounds(box.center, box.size);
                }
                else if (collider is MeshCollider mesh && mesh.sharedMesh)
                {
                    localBounds = mesh.sharedMesh.bounds;
                }
                else
                {
                    // Colliders other than boxes, such as spheres and capsules, and mesh colliders
                    // without a mesh, add nothing to the bounds.
                    continue;
                }

                // Composing the prefab's world-to-local matrix with the collider's local-to-world
                // matrix maps collider space straight into prefab space, cancelling wherever the
                // prefab sits in the world.
                Matrix4x4 localToRoot = rootFromWorld * collider.transform.localToWorldMatrix;
                // All eight corners are transformed, not just min and max, because a rotated
                // child's box can stick out beyond its transformed min/max pair.
                foreach (Vector3 corner in Corners(localBounds))
                {
                    Vector3 point = localToRoot.MultiplyPoint3x4(corner);
                    if (bounds == null)
                    {
                        // The first point seeds a zero-size box, so an empty starting box at the
                        // origin never widens the result.
                        bounds = new Bounds(point, Vector3.zero);
                    }
                    else
                    {
                        // Bounds is a struct and Nullable's Value returns a copy, so the grown
                        // copy must be stored back.
                        Bounds grown = bounds.Value;
                        grown.Encapsulate(point);
                        bounds = grown;
                    }
                }
            }

            // When no box or mesh collider remains after skipping triggers, the method reports "no
            // colliders" instead of numbers.
            return bounds == null ? "no colliders" : V(bounds.Value.min) + ".." + V(bounds.Value.max) + " size " + V(bounds.Value.size);
        }

        private static IEnumerable<Vector3> Corners(Bounds b)
        {
            // Each bit of i picks min or max on one axis, x from bit 0, y from bit 1 and z from
            // bit 2. For example, i = 5 gives (max.x, min.y, max.z).
            for (int i = 0; i < 8; i++)
            {
                yield return new Vector3(
                    (i & 1) == 0 ? b.min.x : b.max.x,
                    (i & 2) == 0 ? b.min.y : b.max.y,
                    (i & 4) == 0 ? b.min.z : b.max.z);
            }
        }

        private static string V(Vector3 v)
        {
            return "(" + v.x.ToString("0.##") + "," + v.y.ToString("0.##") + "," + v.z.ToString("0.##") + ")";
        }

        private static string Localize(string token)
        {
            // Before localization is ready, the raw token is shown instead of a translated name.
            return Localization.instance == null ? token : Localization.instance.Localize(token);
        }

        internal static void Print(string message)
        {
            // The message reaches the on-screen console only when one exists, but it is always
            // written to the Jotunn log.
            if (Console.instance)
            {
                Console.instance.Print(message);
            }

            Jotunn.Logger.LogInfo(message);
        }
    }
}
