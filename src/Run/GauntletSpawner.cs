/*
 * Creates, adopts and removes fight creatures, and tags each one's ZDO with its run id so any
 * machine can tell it belongs to a fight. Spawn and Adopt both write the run id, then call
 * ApplyArenaRules and MakeHostile. The Character.Awake postfix reapplies the arena rules wherever
 * a tagged creature loads, because those rules are plain fields on the local instance. Despawn and
 * Destroy remove a creature through the networked paths, and first give back any active-boss count
 * it held.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValhallaGauntlet.Waves;

namespace ValhallaGauntlet.Run
{
    /// <summary>
    /// The only place that puts a creature into a running fight.
    /// </summary>
    internal static class GauntletSpawner
    {
        /// <summary>How far a creature scatters around its pen's spawn point.</summary>
        private const float PenScatter = 2.5f;

        /// <summary>
        /// ZDO key holding the run id. A creature without it reads 0, which GetRunId and the Awake
        /// postfix treat as outside any fight.
        /// </summary>
        public static readonly int RunKey = "ValhallaGauntlet.Run".GetStableHashCode();
        /// <summary>
        /// ZDO flag that only Adopt sets. It marks a creature that was already in the world before
        /// it joined a run.
        /// </summary>
        private static readonly int JoinedKey = "ValhallaGauntlet.Joined".GetStableHashCode();
        /// <summary>
        /// Prefab names already warned about, so a missing prefab is logged once however many waves
        /// ask for it.
        /// </summary>
        private static readonly HashSet<string> warnedMissing = new HashSet<string>();

        /// <summary>
        /// Returns null when the prefab is unknown or isn't a networked creature. Otherwise the
        /// creature is levelled, its ZDO is tagged, and the arena rules and hostility are applied
        /// on this machine, which owns the fresh instance.
        /// </summary>
        public static Character Spawn(SpawnOrder order, Vector3 position, int runId)
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(order.Creature.Prefab) : null;
            if (!prefab)
            {
                if (warnedMissing.Add(order.Creature.Prefab))
                    Jotunn.Logger.LogWarning($"Unknown creature prefab '{order.Creature.Prefab}', skipping it.");
                return null;
            }

            // Random facing about the vertical axis only.
            Quaternion rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            GameObject go = Object.Instantiate(prefab, position, rotation);

            Character character = go.GetComponent<Character>();
            ZNetView nview = go.GetComponent<ZNetView>();
            // Without a Character and a valid ZNetView the creature can't be tracked by its ZDO,
            // so the instance is removed through Despawn.
            if (!character || !nview || !nview.IsValid())
            {
                Jotunn.Logger.LogWarning($"Prefab '{order.Creature.Prefab}' isn't a networked creature, removing it.");
                Despawn(go);
                return null;
            }

            // Level 1 is the default, so only higher levels are set.
            if (order.Level > 1)
                character.SetLevel(order.Level);
            // Health is set as a share of the maximum; for example, a max of 1000 with a fraction
            // of 0.5 starts the boss at 500.
            if (order.Boss)
                character.SetHealth(character.GetMaxHealth() * order.BossHealthFraction);

            // Say so ourselves rather than hoping the next Awake runs the rules.
            if (character.GetBaseAI() is MonsterAI monsterAi)
                monsterAi.SetDespawnInDay(false);

            // Both tags are stored on the ZDO so they reach every client; the traits are stored as
            // their int value.
            nview.GetZDO().Set(RunKey, runId, false);
            nview.GetZDO().Set(MonsterTraitEffects.TraitsKey, (int)order.Traits, false);

            ApplyArenaRules(character);
            MakeHostile(character);
            return character;
        }

        /// <summary>
        /// An existing creature comes under the same rules as a fight spawn and
        /// is marked as joined.
        /// </summary>
        public static void Adopt(Character character, int runId)
        {
            ZNetView nview = character ? character.m_nview : null;
            if (!nview || !nview.IsValid())
                return;
            // Ownership is claimed first so that the ZDO writes below and MakeHostile's owner
            // check take effect from this machine.
            if (!nview.IsOwner())
                nview.ClaimOwnership();
            if (character.GetBaseAI() is MonsterAI monsterAi)
                monsterAi.SetDespawnInDay(false);
            nview.GetZDO().Set(RunKey, runId, false);
            nview.GetZDO().Set(JoinedKey, true);
            ApplyArenaRules(character);
            MakeHostile(character);
        }

        public static bool IsJoined(Character character)
        {
            ZNetView nview = character ? character.m_nview : null;
            return nview && nview.IsValid() && nview.GetZDO().GetBool(JoinedKey, false);
        }

        /// <summary>
        /// Where a creature mustered in one pen stands, until its wave starts.
        /// </summary>
        public static Vector3 PenPoint(ArenaSite site, int pen)
        {
            // A random point within 2.5 m of the pen's spawn point, raised 0.3 m. It stays in
            // arena-local space until ToWorld places it.
            Vector2 scatter = Random.insideUnitCircle * PenScatter;
            Vector3 spot = site.Layout.SpawnPoints[pen] + new Vector3(scatter.x, 0.3f, scatter.y);
            return site.ToWorld(spot);
        }

        /// <summary>
        /// At the mouth of the given pen, half a metre up.
        /// </summary>
        public static Vector3 BossPoint(ArenaSite site, int pen) =>
            site.ToWorld(site.Layout.PenMouths[pen] + Vector3.up * 0.5f);

        /// <summary>
        /// The run a creature was spawned for. 0 for anything else.
        /// </summary>
        public static int GetRunId(Character character)
        {
            ZNetView nview = character ? character.m_nview : null;
            return nview && nview.IsValid() ? nview.GetZDO().GetInt(RunKey, 0) : 0;
        }

        /// <summary>
        /// The modifications that turn an ordinary creature into an arena combatant:
        /// the boss faction, no global key on defeat, and - unless creature loot is
        /// on - no drops of its own; the waves pay out, not loot tables.
        /// </summary>
        public static void ApplyArenaRules(Character character)
        {
            if (!character)
                return;

            character.m_faction = Character.Faction.Boss;
            character.m_defeatSetGlobalKey = "";

            // With creature loot off, a drop list that isn't empty is replaced by an empty one.
            if (!GauntletConfig.CreatureLoot.Value)
            {
                CharacterDrop drops = character.GetComponent<CharacterDrop>();
                if (drops && drops.m_drops.Count > 0)
                    drops.m_drops = new List<CharacterDrop.Drop>();
            }
        }

        /// <summary>
        /// On the creature's owner, sets it hunting players and alerted. Idempotent.
        /// </summary>
        public static void MakeHostile(Character character)
        {
            BaseAI ai = character ? character.GetBaseAI() : null;
            // Only the owner drives the AI, so on other machines this returns without changing
            // anything.
            if (!ai || !character.m_nview.IsOwner())
                return;

            // Each change is made only when it isn't already in place, which is why repeated calls
            // do nothing more.
            if (!ai.m_huntPlayer)
                ai.SetHuntPlayer(true);
            if (!ai.IsAlerted())
                ai.Alert();
        }

        /// <summary>
        /// Deleting a ZNetView-backed object goes through ZNetScene, so the deletion
        /// replicates. Plain Destroy() here would leave a ghost on every player's
        /// machine until they re-entered the area. Rules:
        /// https://valheim-modding.github.io/Jotunn/data/objects/more-about-znetview.html
        /// </summary>
        public static void Despawn(GameObject go)
        {
            if (!go)
                return;

            ZNetView nview = go.GetComponent<ZNetView>();
            if (nview && nview.IsValid())
            {
                // Any active-boss count this creature held is released before it goes.
                ReleaseBoss(nview.GetZDO());
                if (!nview.IsOwner())
                    nview.ClaimOwnership();
                nview.Destroy();
            }
            else
            {
                // An object without a valid ZNetView has nothing to replicate, so a local Destroy
                // is enough.
                Object.Destroy(go);
            }
        }

        /// <summary>
        /// Like Despawn, for creatures that have a ZDO but may not be loaded as a
        /// ZNetView. DestroyZDO replicates the deletion the same way ZNetView.Destroy
        /// does when one is loaded; ownership is taken first.
        /// </summary>
        public static void Destroy(ZDO zdo)
        {
            if (zdo == null || ZDOMan.instance == null)
                return;

            // If the ZDO has a loaded instance, the GameObject path takes over so that the
            // instance is removed with it.
            ZNetView loaded = ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
            if (loaded)
            {
                Despawn(loaded.gameObject);
                return;
            }

            ReleaseBoss(zdo);
            // Claims the ZDO for this session before deleting it.
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        private static void ReleaseBoss(ZDO zdo)
        {
            // Acts only on a ZDO flagged as counting toward active bosses, and clears that flag,
            // so each creature lowers the count at most once.
            if (zdo == null || ZoneSystem.instance == null || !zdo.GetBool(ZDOVars.s_bossCount, false))
                return;

            zdo.Set(ZDOVars.s_bossCount, false);
            // Reads the current global count and lowers it by one, floored at zero: 1 becomes 0,
            // and 0 stays 0.
            ZoneSystem.instance.GetGlobalKey(GlobalKeys.activeBosses, out float count);
            ZoneSystem.instance.SetGlobalKey(
                GlobalKeys.activeBosses,
                Mathf.Max(0f, count - 1f));
        }

        /// <summary>
        /// Runs on every machine as a creature loads. A tagged creature that isn't a player gets
        /// the arena rules again, and a golden goblin gets its gilding. On the spawning machine the
        /// run id is written only after Instantiate, so this skips there and Spawn applies the
        /// rules itself.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
        private static class CharacterAwake
        {
            private static void Postfix(Character __instance)
            {
                if (__instance.IsPlayer() || GetRunId(__instance) == 0)
                    return;
                ApplyArenaRules(__instance);
                if (GoldenFuling.Is(__instance))
                    GoldenFuling.MakeGolden(__instance);
            }
        }
    }
}
