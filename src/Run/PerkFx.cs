/*
 * Draws the perks' visual effects on each client. Broadcast sends a kind and two points through a
 * routed call to every peer, or goes straight to Show when there is no network. Show drops
 * anything more than 90 metres from the local player or camera, then picks a drawing for the kind.
 * Rings and bolts are LineRenderers made here and animated by coroutines on the one PerkFx
 * component. Several kinds also play a game EffectList, which Find looks up once per kind and
 * caches. The caches, the line material and the instance are static and shared by every call, so a
 * PerkFx must have awoken before rings can grow.
 */
using System.Collections;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace ValhallaGauntlet.Run
{
    // Every perk effect shows where it happens: an arc between the monsters a chain of lightning
    // jumps across, and a ring for Corpse Blast, the slam, the charm, Undying and Battle Cry,
    // borrowed from the game wherever one fits. They're sent to every client through a routed
    // call and drawn locally, and only for whoever is near enough to see them.
    internal class PerkFx : MonoBehaviour
    {
        /// <summary>
        /// The same name is registered on every peer by RegisterRpc and invoked by Broadcast, so
        /// both ends must agree on it and on the int, Vector3, Vector3 argument order.
        /// </summary>
        private const string FxRpc = "ValhallaGauntlet_PerkFx";
        /// <summary>
        /// Distance in metres from the viewer to point a beyond which Show draws nothing: an effect
        /// 100 m away is skipped, one 80 m away is drawn.
        /// </summary>
        private const float SeenFrom = 90f;
        /// <summary>
        /// Set by Awake and used to run the fade and spread coroutines; while it is null, Ring
        /// draws nothing and Fade falls back to a timed destroy.
        /// </summary>
        private static PerkFx instance;
        /// <summary>
        /// Effect lists found for each kind; Find fills it only when a non-empty list was located,
        /// so any entry here can be played.
        /// </summary>
        private static readonly Dictionary<PerkFxKind, EffectList> borrowed = new Dictionary<PerkFxKind, EffectList>();
        /// <summary>
        /// Kinds already looked up, found or not, so a failed search isn't repeated on every
        /// effect; a kind is only added once the scene and ObjectDB exist.
        /// </summary>
        private static readonly HashSet<PerkFxKind> searched = new HashSet<PerkFxKind>();
        private static Material lineMaterial;
        /// <summary>
        /// Lets LineMaterial try the shader lookup a single time, even when it fails and
        /// lineMaterial stays null.
        /// </summary>
        private static bool lineSearched;

        private void Awake()
        {
            // The last PerkFx to awake wins, and the static helpers reach its coroutine runner
            // through this.
            instance = this;
        }

        // Wired from RunSnapshot, which owns the arena's rpcs.
        public static void RegisterRpc()
        {
            // The sender is ignored, so any peer may ask for an effect; the int is cast back to
            // the PerkFxKind that Broadcast wrote.
            ZRoutedRpc.instance.Register<int, Vector3, Vector3>(FxRpc, delegate (long sender, int kind, Vector3 a, Vector3 b)
            {
                Show((PerkFxKind)kind, a, b);
            });
        }

        /// <summary>
        /// Everyone near enough sees it: gladiators, spectators, and the host's own screen among
        /// them. Without a network it's only drawn here.
        /// </summary>
        public static void Broadcast(PerkFxKind kind, Vector3 a, Vector3 b = default(Vector3))
        {
            // No routed RPC means no network session yet, so the effect is shown locally rather
            // than lost.
            if (ZRoutedRpc.instance == null)
            {
                Show(kind, a, b);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, FxRpc, (int)kind, a, b);
        }

        public static void Show(PerkFxKind kind, Vector3 a, Vector3 b = default(Vector3))
        {
            Player me = Player.m_localPlayer;
            // Distance is measured from the local player, or from the camera when there is no
            // player; with neither, eyes equals a and the distance is zero, so the effect is
            // always drawn.
            Vector3 eyes = me ? me.transform.position
                : (GameCamera.instance ? GameCamera.instance.transform.position : a);
            if (Vector3.Distance(eyes, a) > SeenFrom)
            {
                return;
            }
            switch (kind)
            {
                // For Arc, b is the far end of the bolt.
                case PerkFxKind.Arc:
                    Bolt(a, b);
                    return;
                case PerkFxKind.Blast:
                    // Blast, Charm and BattleCry draw their ring only as a fallback, when no game
                    // effect could be played.
                    if (!Borrowed(kind, a))
                    {
                        Ring(a, 8f, new Color(1f, 0.45f, 0.1f), 0.35f);
                    }
                    return;
                case PerkFxKind.Slam:
                    // Slam and Undying always get a ring on top of any borrowed effect, so the
                    // result of Borrowed is ignored here.
                    Borrowed(kind, a);
                    // For Slam, b.x carries the ring's diameter, clamped to at least 1 m: a
                    // default b of zero still gives a 1 m ring that ends at a 0.5 m radius.
                    Ring(a, Mathf.Max(1f, b.x), new Color(0.85f, 0.85f, 1f), 0.3f);
                    return;
                case PerkFxKind.Charm:
                    if (!Borrowed(kind, a))
                    {
                        Ring(a, 2f, new Color(0.3f, 1f, 0.45f), 0.5f);
                    }
                    return;
                case PerkFxKind.Undying:
                    Borrowed(kind, a);
                    Ring(a, 3f, new Color(1f, 0.8f, 0.25f), 0.6f);
                    return;
                case PerkFxKind.BattleCry:
                    if (!Borrowed(kind, a))
                    {
                        Ring(a, 2.5f, new Color(1f, 0.3f, 0.2f), 0.4f);
                    }
                    return;
            }
        }

        // Whichever game effect fits the perk: the fireball's hit for Corpse Blast, the
        // sledge's for the slam, the game's own hearts where someone's been tamed, a forsaken
        // power's burst for Undying and Battle Cry. Found once, by name, and kept.
        private static bool Borrowed(PerkFxKind kind, Vector3 at)
        {
            EffectList effects = Find(kind);
            if (effects == null || effects.m_effectPrefabs == null || effects.m_effectPrefabs.Length == 0)
            {
                return false;
            }
            // Played at the point with no rotation and no parent, at scale 1; returning true tells
            // Show the perk already has a visible effect.
            effects.Create(at, Quaternion.identity, null, 1f);
            return true;
        }

        private static EffectList Find(PerkFxKind kind)
        {
            EffectList found;
            if (borrowed.TryGetValue(kind, out found))
            {
                return found;
            }
            // The || chain stops before searched.Add when the scene or ObjectDB is missing, so an
            // early call leaves the kind unsearched and it is tried again later. A call after a
            // failed search returns null here.
            if (!ZNetScene.instance || !ObjectDB.instance || !searched.Add(kind))
            {
                return null;
            }
            switch (kind)
            {
                case PerkFxKind.Blast:
                    found = ProjectileHit("StaffFireball");
                    break;
                case PerkFxKind.Slam:
                    found = ItemEffects("SledgeStagbreaker");
                    break;
                case PerkFxKind.Charm:
                    // The boar's tame effect is tried first, and the wolf's only if the boar
                    // yields nothing.
                    found = TamedHearts("Boar") ?? TamedHearts("Wolf");
                    break;
                case PerkFxKind.Undying:
                    found = PowerBurst("GP_Bonemass") ?? PowerBurst("GP_Moder");
                    break;
                case PerkFxKind.BattleCry:
                    found = PowerBurst("GP_Eikthyr");
                    break;
                default:
                    found = null;
                    break;
            }
            // A failure is logged once per kind, because searched keeps Find from reaching this
            // point again for that kind.
            if (found == null || found.m_effectPrefabs == null || found.m_effectPrefabs.Length == 0)
            {
                Jotunn.Logger.LogInfo(string.Format("No game effect found for the perk effect {0}: it's drawn instead.", kind));
                return null;
            }
            borrowed[kind] = found;
            return found;
        }

        private static EffectList ProjectileHit(string item)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            // Follows the item prefab to its ItemDrop, its shared attack data and its projectile
            // prefab; any missing link gives null instead of throwing, through Unity's bool test
            // and the ?. on the attack.
            GameObject projectile = drop ? drop.m_itemData.m_shared.m_attack?.m_attackProjectile : null;
            Projectile p = projectile ? projectile.GetComponent<Projectile>() : null;
            if (!p)
            {
                return null;
            }
            return NotEmpty(p.m_hitEffects);
        }

        private static EffectList ItemEffects(string item)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop)
            {
                return null;
            }
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            // Prefers the terrain hit effect, then the trigger effect, then the ordinary hit
            // effect, taking the first that holds any prefabs.
            return NotEmpty(shared.m_hitTerrainEffect) ?? NotEmpty(shared.m_triggerEffect) ?? NotEmpty(shared.m_hitEffect);
        }

        private static EffectList TamedHearts(string creature)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(creature);
            Tameable tame = prefab ? prefab.GetComponent<Tameable>() : null;
            if (!tame)
            {
                return null;
            }
            return NotEmpty(tame.m_tamedEffect);
        }

        private static EffectList PowerBurst(string power)
        {
            // The status effect is looked up by the stable hash of the power's name, and its start
            // effects are what gets borrowed.
            StatusEffect effect = ObjectDB.instance.GetStatusEffect(power.GetStableHashCode());
            if (!effect)
            {
                return null;
            }
            return NotEmpty(effect.m_startEffects);
        }

        /// <summary>
        /// Turns the three empty cases (null list, null array, zero prefabs) into null, so callers
        /// can chain alternatives with ??.
        /// </summary>
        private static EffectList NotEmpty(EffectList effects)
        {
            if (effects == null || effects.m_effectPrefabs == null || effects.m_effectPrefabs.Length == 0)
            {
                return null;
            }
            return effects;
        }

        // Jagged from one point to the other, with a flash where it lands, and it fades.
        private static void Bolt(Vector3 from, Vector3 to)
        {
            // Without the line material, MakeLine returns null and the whole bolt, flash included,
            // is skipped.
            LineRenderer line = MakeLine("GauntletArc", new Color(0.65f, 0.85f, 1f), 0.09f);
            if (!line)
            {
                return;
            }
            const int points = 9;
            line.positionCount = points;
            Vector3 along = to - from;
            // A horizontal direction perpendicular to the bolt, used for the sideways jitter. When
            // the bolt runs straight up or down, or from equals to, the cross product is near zero
            // and world right is used instead.
            Vector3 side = Vector3.Cross(along.normalized, Vector3.up);
            if (side.sqrMagnitude < 0.01f)
            {
                side = Vector3.right;
            }
            side.Normalize();
            for (int i = 0; i < points; i++)
            {
                // f runs from 0 to 1 in eighths: with 9 points, point 4 sits at f = 0.5, halfway
                // between the ends.
                float f = i / (float)(points - 1);
                Vector3 p = from + along * f;
                // The two end points stay exact so the arc touches both monsters; only the seven
                // inner points are jittered, by up to 0.35 m sideways and 0.3 m up or down.
                if (i > 0 && i < points - 1)
                {
                    p += side * Random.Range(-0.35f, 0.35f) + Vector3.up * Random.Range(-0.3f, 0.3f);
                }
                line.SetPosition(i, p);
            }
            Flash(to, new Color(0.6f, 0.8f, 1f), 0.25f);
            Fade(line, 0.25f);
        }

        private static void Ring(Vector3 at, float diameter, Color color, float seconds)
        {
            LineRenderer line = MakeLine("GauntletRing", color, 0.12f);
            if (!line || !instance)
            {
                // Without a runner the ring can't spread, so its line goes rather than stay behind.
                if (line) Destroy(line.gameObject);
                return;
            }
            line.loop = true;
            line.positionCount = 32;
            // The ring is drawn 0.15 m above the point so it isn't buried in the ground; Spread
            // takes a radius, so an 8 m Blast ring grows to 4 m.
            instance.StartCoroutine(Spread(line, at + Vector3.up * 0.15f, diameter / 2f, seconds));
            // The light sits 1 m up and lasts as long as the ring.
            Flash(at + Vector3.up, color, seconds);
        }

        private static IEnumerator Spread(LineRenderer line, Vector3 at, float radius, float seconds)
        {
            float t = 0f;
            Color start = line.startColor;
            // Stops early if the line was destroyed elsewhere, since Unity's bool test on a
            // destroyed renderer is false.
            while (line && t < seconds)
            {
                // The radius grows linearly from 0.3 m to the target: for Blast over 0.35 s, at t
                // = 0.175 s it is 0.3 + 0.5 × 3.7 = 2.15 m.
                float r = Mathf.Lerp(0.3f, radius, t / seconds);
                for (int i = 0; i < line.positionCount; i++)
                {
                    // The points are spaced evenly around the full circle, 11.25° apart with 32 of
                    // them, and loop closes the gap back to the first.
                    float a = i / (float)line.positionCount * Mathf.PI * 2f;
                    line.SetPosition(i, at + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
                }
                Color c = start;
                // Alpha falls from 1 toward 0 over the same time the ring grows, so the ring fades
                // as it widens.
                c.a = 1f - t / seconds;
                line.startColor = line.endColor = c;
                t += Time.deltaTime;
                yield return null;
            }
            if (line)
            {
                Destroy(line.gameObject);
            }
        }

        // A light that goes out with the effect.
        private static void Flash(Vector3 at, Color color, float seconds)
        {
            GameObject holder = new GameObject("GauntletFlash");
            holder.transform.position = at;
            Light l = holder.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = color;
            l.range = 6f;
            l.intensity = 2.5f;
            // Unity destroys the holder after the given seconds, so the light needs no coroutine
            // and works even without an instance.
            Destroy(holder, seconds);
        }

        private static void Fade(LineRenderer line, float seconds)
        {
            // Without a runner, the line stays at full alpha and is simply removed when the time
            // is up.
            if (instance)
            {
                instance.StartCoroutine(FadeOut(line, seconds));
            }
            else
            {
                Destroy(line.gameObject, seconds);
            }
        }

        private static IEnumerator FadeOut(LineRenderer line, float seconds)
        {
            float t = 0f;
            Color start = line.startColor;
            while (line && t < seconds)
            {
                Color c = start;
                c.a = 1f - t / seconds;
                line.startColor = line.endColor = c;
                t += Time.deltaTime;
                yield return null;
            }
            if (line)
            {
                Destroy(line.gameObject);
            }
        }

        private static LineRenderer MakeLine(string name, Color color, float width)
        {
            Material mat = LineMaterial();
            if (!mat)
            {
                return null;
            }
            LineRenderer line = new GameObject(name).AddComponent<LineRenderer>();
            // All lines share the one cached material, and their colors come from startColor and
            // endColor, which FadeOut and Spread change per line.
            line.sharedMaterial = mat;
            line.useWorldSpace = true;
            line.widthMultiplier = width;
            line.numCapVertices = 2;
            line.startColor = color;
            line.endColor = color;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        // Any lit material would take on the scene's lighting; this renders a flat color
        // wherever it's set, with no shadows or lighting in it.
        private static Material LineMaterial()
        {
            // Returns at once after the first attempt, whether or not it found a material.
            if (lineMaterial || lineSearched)
            {
                return lineMaterial;
            }
            lineSearched = true;
            // Sprites/Default takes its color from the vertices, which is how each line's
            // startColor and endColor, alpha included, show through.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader)
            {
                lineMaterial = new Material(shader);
            }
            else
            {
                Jotunn.Logger.LogInfo("No line shader found: the perks' arcs and rings won't be drawn.");
            }
            return lineMaterial;
        }
    }
}
