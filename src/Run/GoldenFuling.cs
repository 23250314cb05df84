/*
 * Turns a goblin into a treasure creature that flees. Spawn tags its ZDO with the run id, the
 * treasure flag, a home and a roam radius, and sets its health. MakeGolden is called from Spawn
 * and from the Character.Awake postfix wherever the creature loads. It gilds the materials, adds a
 * light and attaches this component, whose Awake registers it in the brains table. The UpdateAI
 * prefix then replaces the game's AI for registered creatures and, on the owner, runs Think. Think
 * picks targets away from players and bots, or wander points near home. The OnDeath prefix reports
 * the kill from the owner only.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValhallaGauntlet.Bots;

namespace ValhallaGauntlet.Run
{
    /// <summary>
    /// A goblin gilded gold that does not fight: it wanders around its home and
    /// runs from players and bots that come near. Its death is reported to the
    /// score, with the run it was spawned for.
    /// </summary>
    internal class GoldenFuling : MonoBehaviour
    {
        public const string Prefab = "Goblin";
        public const string Name = "Golden Fuling";

        /// <summary>
        /// Run speed given to the gilded creature.
        /// </summary>
        private const float RunSpeed = 6.5f;
        /// <summary>
        /// Radius in metres within which a player or bot counts as a threat.
        /// </summary>
        private const float Fright = 25f;
        private MonsterAI ai;
        private Vector3 home;
        /// <summary>
        /// Roam radius around home, read from the ZDO.
        /// </summary>
        private float roam;
        private Vector3 target;
        private bool fleeing;
        /// <summary>
        /// Time of the next retarget; setting it to 0 forces one on the next Think.
        /// </summary>
        private float thinkAt;
        private Vector3 lastSpot;
        private float stuckCheckAt;

        /// <summary>
        /// Materials taken from Renderer.materials, which are per-renderer instances, kept so
        /// OnDestroy can destroy them.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();

        private static readonly int TreasureKey = "ValhallaGauntlet.Treasure".GetStableHashCode();
        private static readonly int HomeKey = "ValhallaGauntlet.Home".GetStableHashCode();
        private static readonly int RoamKey = "ValhallaGauntlet.Roam".GetStableHashCode();
        private static readonly Color Gold = new Color(1f, 0.78f, 0.2f);

        /// <summary>
        /// Maps each registered creature's MonsterAI to its component, so the UpdateAI prefix finds
        /// it with one lookup. Entries are added in Awake and removed in OnDestroy.
        /// </summary>
        private static readonly Dictionary<MonsterAI, GoldenFuling> brains =
            new Dictionary<MonsterAI, GoldenFuling>();

        /// <summary>
        /// On the owner's machine, a dead golden goblin is reported to the score.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static class ReportDeath
        {
            private static void Prefix(Character __instance)
            {
                ZNetView nview = __instance.m_nview;
                // Only the owner reports, so a death is counted once rather than by every client.
                if (!nview || !nview.IsValid() || !nview.IsOwner() || !Is(__instance))
                    return;
                // Skips an OnDeath call made while health is still above zero.
                if (__instance.GetHealth() > 0f)
                    return;

                GauntletScore.ReportTreasureDeath(nview.GetZDO().m_uid,
                    GauntletSpawner.GetRunId(__instance));
            }
        }

        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
        private static class RunInsteadOfFight
        {
            private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
            {
                // With no golden goblins registered, every creature's AI runs unchanged after one
                // count check.
                if (brains.Count == 0)
                    return true;
                if (!brains.TryGetValue(__instance, out GoldenFuling fuling))
                    return true;

                ZNetView nview = __instance.m_nview;
                // Machines that don't own the creature run no AI at all for it and report no
                // update.
                if (!nview || !nview.IsValid() || !nview.IsOwner())
                {
                    __result = false;
                    return false;
                }
                if (!__instance.m_character || __instance.m_character.IsDead())
                    return true; // the normal death path

                // The owner runs Think in place of the game's AI.
                fuling.Think(dt);
                __result = true;
                return false;
            }
        }

        public static Character Spawn(ArenaSite site, Vector3 position, int runId, int tier)
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(Prefab) : null;
            if (!prefab)
            {
                Jotunn.Logger.LogWarning("No 'Goblin' in the game; no Golden Fuling.");
                return null;
            }

            GameObject go = Object.Instantiate(prefab, position,
                Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            Character character = go.GetComponent<Character>();
            ZNetView nview = go.GetComponent<ZNetView>();
            if (!character || !nview || !nview.IsValid())
            {
                GauntletSpawner.Despawn(go);
                return null;
            }

            // Home and roam are stored on the ZDO so every client's MakeGolden reads the same
            // values.
            ZDO zdo = nview.GetZDO();
            zdo.Set(GauntletSpawner.RunKey, runId);
            zdo.Set(TreasureKey, true);
            zdo.Set(HomeKey, site.Center);
            // For example, an apothem of 20 gives a roam of 16, and Wander stays within 60% of
            // that, 9.6 m.
            zdo.Set(RoamKey, site.Layout.Apothem * 0.8f);

            // 30 health, and 30 more per tier.
            float hp = 30f + 30f * Mathf.Max(0, tier);
            // Tier 2 gives 90 and a negative tier counts as 0, giving 30. Max and current health
            // are both set so it starts at full health.
            character.SetMaxHealth(hp);
            character.SetHealth(hp);

            if (character.GetBaseAI() is MonsterAI monsterAi)
                monsterAi.SetDespawnInDay(false);

            // Unlike GauntletSpawner.Spawn, this never calls MakeHostile.
            GauntletSpawner.ApplyArenaRules(character);
            MakeGolden(character);
            return character;
        }

        public static bool Is(Character character)
        {
            ZNetView nview = character ? character.m_nview : null;
            return nview && nview.IsValid() && nview.GetZDO().GetBool(TreasureKey, false);
        }

        /// <summary>
        /// Gilds the creature and gives it the runner's brain, with the home and
        /// roam stored on its ZDO. Runs on every client that loads it.
        /// </summary>
        public static void MakeGolden(Character character)
        {
            // The component check stops a repeated call from gilding twice or adding a second
            // light.
            if (!character || character.GetComponent<GoldenFuling>())
                return;

            character.m_name = Name;
            character.m_runSpeed = RunSpeed;
            // Walk speed, turn rate and acceleration are only raised, never set below the prefab's
            // own values.
            character.m_speed = Mathf.Max(character.m_speed, 3.9f);
            character.m_runTurnSpeed = Mathf.Max(character.m_runTurnSpeed, 400f);
            character.m_acceleration = Mathf.Max(character.m_acceleration, 1.5f);

            ZDO zdo = character.m_nview.GetZDO();
            var fuling = character.gameObject.AddComponent<GoldenFuling>();
            // Falls back to the current position and a 12 m roam when the ZDO holds no values.
            fuling.home = zdo.GetVec3(HomeKey, character.transform.position);
            fuling.roam = zdo.GetFloat(RoamKey, 12f);

            foreach (Renderer r in character.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer)
                    continue; // its materials tint the fire around it too
                foreach (Material mat in r.materials)
                {
                    if (!mat)
                        continue;
                    fuling.materials.Add(mat);
                    if (mat.HasProperty("_Color"))
                        mat.color = Color.Lerp(mat.color, Gold, 0.8f);
                    if (mat.HasProperty("_EmissionColor"))
                    {
                        mat.EnableKeyword("_EMISSION");
                        mat.SetColor("_EmissionColor", Gold * 0.35f);
                    }
                }
            }

            // A point light 1.2 m above the creature, without shadows.
            var glow = new GameObject("ValhallaGauntlet_GoldGlow");
            glow.transform.SetParent(character.transform, false);
            glow.transform.localPosition = Vector3.up * 1.2f;
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Gold;
            light.range = 6f;
            light.intensity = 2.2f;
            light.shadows = LightShadows.None;
        }

        private void Awake()
        {
            // A creature without a MonsterAI is never registered, so the UpdateAI prefix leaves
            // its AI alone.
            ai = GetComponent<MonsterAI>();
            if (ai)
                brains[ai] = this;
        }

        private void OnDestroy()
        {
            if (ai != null)
                brains.Remove(ai);
            // Destroys the material instances collected in MakeGolden.
            foreach (Material mat in materials)
            {
                if (mat)
                    Object.Destroy(mat);
            }

            materials.Clear();
        }

        private void Think(float dt)
        {
            Vector3 here = transform.position;
            // A fleeing goblin retargets every 0.6–1.1 s and a wandering one every 3–5 s.
            if (Time.time >= thinkAt)
            {
                fleeing = NearestThreat(here, out List<Vector3> threats) != null;
                target = fleeing ? AwayFrom(here, threats) : Wander();
                thinkAt = Time.time + (fleeing ? Random.Range(0.6f, 1.1f) : Random.Range(3f, 5f));
            }
            // Once a second, the position is compared with where it was a second earlier.
            if (Time.time >= stuckCheckAt)
            {
                // Going somewhere and standing still = the target is in a wall.
                if (fleeing && Utils.DistanceXZ(here, lastSpot) < 0.6f)
                    thinkAt = 0f; // retarget on the next frame
                lastSpot = here;
                stuckCheckAt = Time.time + 1f;
            }

            // Runs while fleeing and walks while wandering, stopping within 1 m of the target.
            if (ai.MoveTo(dt, target, 1f, fleeing))
                thinkAt = 0f; // arrived (or given up) - retarget now, not after five seconds
        }

        /// <summary>Players and gauntlet bots within fright range; returns the nearest.</summary>
        private static Character NearestThreat(Vector3 here, out List<Vector3> threats)
        {
            threats = new List<Vector3>();
            Character nearest = null;
            // Starting the best distance at the fright radius means anything further away is never
            // chosen.
            float best = Fright;
            foreach (Character other in Character.GetAllCharacters())
            {
                if (!other || other.IsDead())
                    continue;
                if (!other.IsPlayer() && !GauntletBot.IsBot(other))
                    continue;
                float dist = Utils.DistanceXZ(here, other.transform.position);
                if (dist > Fright)
                    continue;
                // Every threat in range is collected, not just the nearest, for AwayFrom's path
                // check.
                threats.Add(other.transform.position);
                if (dist < best)
                {
                    best = dist;
                    nearest = other;
                }
            }

            return nearest;
        }

        /// <summary>
        /// Of twelve random points in its roam, the one furthest from the nearest
        /// threat, marked down for each threat close to the way there.
        /// </summary>
        private Vector3 AwayFrom(Vector3 here, List<Vector3> threats)
        {
            // If every candidate is under 3 m away, the goblin stays where it is.
            Vector3 best = here;
            float bestScore = float.NegativeInfinity;
            for (int i = 0; i < 12; i++)
            {
                Vector2 circle = Random.insideUnitCircle * roam;
                var candidate = home + new Vector3(circle.x, 0f, circle.y);
                Vector3 toward = candidate - here;
                toward.y = 0f;
                float length = toward.magnitude;
                if (length < 3f)
                    continue; // "away" equal to nowhere is standing still
                toward /= length;

                float score = 0f;
                float nearestThreat = float.PositiveInfinity;
                foreach (Vector3 threat in threats)
                {
                    nearestThreat = Mathf.Min(nearestThreat, Utils.DistanceXZ(candidate, threat));
                    Vector3 ahead = threat - here;
                    ahead.y = 0f;
                    // Only a threat that lies between here and the candidate, measured along the
                    // way, can block the path.
                    float along = Vector3.Dot(ahead, toward);
                    if (along <= 0f || along >= length)
                        continue;
                    // Example: a threat 8 m along the way and 1 m to the side costs (4 - 1) * 6 =
                    // 18 points.
                    float offLine = (ahead - toward * along).magnitude;
                    if (offLine < 4f)
                        score -= (4f - offLine) * 6f; // a threat in the runner's path
                }

                // Adds the candidate's distance to its nearest threat; a point 20 m from every
                // threat with one 18-point block scores 2.
                score += nearestThreat;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            return best;
        }

        private Vector3 Wander()
        {
            Vector2 circle = Random.insideUnitCircle * roam * 0.6f;
            // Wander targets stay within 60% of the roam radius around home.
            return home + new Vector3(circle.x, 0f, circle.y);
        }
    }
}
