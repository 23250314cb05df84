/*
 * Holds the arena tables that ArenaPieces passes in, and answers position queries against the
 * sites worked out from them. Any walks the list newest first and drops tables that are gone or
 * have lost their ZDO. It skips tables farther than 90 m plus the margin in XZ, and rebuilds a
 * table's cached ArenaSite when it is missing or stale before running the test. The list holds
 * only tables that have come alive on this peer.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValhallaGauntlet.Arena
{
    /// <summary>
    /// The arenas' tables as they come alive, and the sites worked out from them: whether a position is
    /// at an arena, or in its armory.
    /// </summary>
    internal static class KnownArenas
    {
        /// <summary>How far from an arena's table a position can be at it (plain XZ).</summary>
        private const float TableReach = 90f;

        /// <summary>How long a site worked out from a table is kept before it's worked out again.</summary>
        private const float RefreshSeconds = 5f;

        /// <summary>How far around an arena wild spawns are turned down.</summary>
        private const float WildMargin = 20f;

        private static readonly List<Known> tables = new List<Known>();

        /// <summary>Adds a table once.</summary>
        public static void Register(ZNetView table)
        {
            // Repeat registrations, such as from Tag and then Awake, are ignored.
            if (!table || tables.Exists(k => k.Table == table)) return;
            tables.Add(new Known { Table = table });
        }

        /// <summary>Whether the position is in any known arena's armory.</summary>
        public static bool InArmory(Vector3 position) { return Any(position, 0f, site => site.InArmory(position)); }

        /// <summary>Whether the position is within <c>margin</c> of any known arena.</summary>
        public static bool Near(Vector3 position, float margin) { return Any(position, margin, s => s.Contains(position, margin)); }

        private static bool Any(Vector3 position, float margin, Func<Run.ArenaSite, bool> test)
        {
            // Newest first; tables that are gone are dropped on the way.
            for (int i = tables.Count - 1; i >= 0; i--)
            {
                Known known = tables[i];
                if (!known.Table || !known.Table.IsValid())
                {
                    tables.RemoveAt(i);
                    continue;
                }
                // A quick distance cull before the site test. Example: a point 100 m from a table
                // is tested with margin 20 (100 ≤ 110) but skipped with margin 0.
                if (Utils.DistanceXZ(known.Table.transform.position, position) > TableReach + margin) continue;
                // The site is worked out again now and then, since the pieces can change.
                if (known.Site == null || Time.time >= known.Refresh)
                {
                    known.Site = Run.ArenaSite.FromTable(known.Table);
                    // FromTable may return null. The site is then worked out again on the next
                    // call, because a null site always triggers a rebuild.
                    known.Refresh = Time.time + RefreshSeconds;
                }
                if (known.Site != null && test(known.Site)) return true;
            }
            return false;
        }

        private sealed class Known
        {
            public ZNetView Table;
            public Run.ArenaSite Site;
            public float Refresh;
        }

        /// <summary>No wild spawns in or around an arena.</summary>
        [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
        private static class NoWildSpawns
        {
            private static void Postfix(ref Vector3 spawnPoint, ref bool __result)
            {
                // Only spawn points already judged good are checked, and any within 20 m of an
                // arena is turned down.
                if (__result && Near(spawnPoint, WildMargin)) __result = false;
            }
        }
    }
}
