/*
 * Lets a dead local player spectate the arena until the host stops it, by patching the game's
 * respawn, camera, listener and death-fade updates whenever CanWatch holds. The host's gallery
 * packets arrive through Receive, pass a GalleryLease check for order and freshness, and then
 * replace the static arena centre, seat, radius and teammate list. Each frame, Update and the
 * camera patch call Sync, which opens the view at the seat or closes it. Render then places the
 * camera for the current view mode and refreshes the caption. Stopping records the dead body, so
 * the same death never reopens the gallery, and it replays any respawn request held in the
 * meantime.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ValhallaGauntlet.Run
{
    internal sealed class FallenGallery : MonoBehaviour
    {
        public const string Rpc = "ValhallaGauntlet_GalleryV1";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy; every patch and CanWatch check it first, so with
        /// no live component the game runs unpatched.
        /// </summary>
        private static FallenGallery instance;
        private static readonly GalleryLease lease = new GalleryLease();
        /// <summary>
        /// Teammates the host lists as followable, at most 64, replaced as a whole on each accepted
        /// packet.
        /// </summary>
        private static readonly List<Target> targets = new List<Target>();
        private static Vector3 center;
        private static Vector3 seat;
        private static float radius;

        /// <summary>
        /// respawnHeld records that a respawn request was swallowed, so StopWatching can send it
        /// again.
        /// </summary>
        private bool showing, respawnHeld;
        private ZDOID following = ZDOID.None;
        /// <summary>
        /// The ZDOID of the body whose watching already ended; CanWatch refuses while the local
        /// player still has this id, and RegisterRpc resets it.
        /// </summary>
        private ZDOID releasedBody = ZDOID.None;
        private View view = View.Seat;
        private Vector3 position;
        private float yaw, pitch;
        private Text caption;

        private enum View
        {
            Seat,
            Free,
            Follow
        }

        private readonly struct Target
        {
            public readonly ZDOID Id;
            public readonly string Name;
            public Target(ZDOID id, string name) { Id = id; Name = name; }
        }

        // The game asks for a respawn as soon as you die. While the gallery is
        // showing, hold that request and release it once watching stops.
        [HarmonyPatch(typeof(Game), "_RequestRespawn")]
        private static class DeferRespawn
        {
            /// <summary>
            /// Returning false skips the game's own request; the flag lets StopWatching replay it
            /// with no delay once watching ends.
            /// </summary>
            private static bool Prefix()
            {
                if (!CanWatch) return true;
                instance.respawnHeld = true;
                return false;
            }
        }

        // GameCamera.UpdateCamera would drag a detached camera onto your corpse.
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static class SpectatorCamera
        {
            /// <summary>
            /// Render both picks the pose and writes the camera transform, so skipping the original
            /// leaves the camera wholly under gallery control.
            /// </summary>
            private static bool Prefix(GameCamera __instance, float dt)
            {
                if (!CanWatch) return true;
                instance.Render(__instance, dt);
                return false;
            }
        }

        // Keep the audio listener with the detached camera.
        [HarmonyPatch(typeof(GameCamera), "UpdateListner")]
        private static class SpectatorAudio
        {
            private static void Postfix(GameCamera __instance, AudioListener ___m_listner)
            {
                if (CanWatch && ___m_listner) ___m_listner.transform.position = __instance.transform.position;
            }
        }

        // Hud.UpdateBlackScreen darkens the screen while you are a ghost, too.
        [HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
        private static class HideDeathFade
        {
            private static bool Prefix(Hud __instance)
            {
                if (!CanWatch) return true;
                __instance.m_loadingScreen.alpha = 0f;
                __instance.m_loadingScreen.gameObject.SetActive(false);
                return false;
            }
        }

        /// <summary>
        /// Every condition must hold on each call, so a lapsed lease, a respawn already in
        /// progress, or the released body turns watching off on the next Sync.
        /// </summary>
        private static bool CanWatch => instance && ZNet.instance && ZNetScene.instance && Game.instance
            && !Game.instance.IsShuttingDown() && Player.m_localPlayer
            && Player.m_localPlayer.IsDead() && Player.m_localPlayer.GetZDOID() != instance.releasedBody
            && !Game.instance.WaitingForRespawn()
            && lease.Allows(RunSnapshot.ActiveRun, Time.time);

        private void Awake() => instance = this;

        /// <summary>
        /// Clears any lease and targets from an earlier session before listening; packets from
        /// anyone but the host are dropped.
        /// </summary>
        internal static void RegisterRpc()
        {
            Clear();
            if (instance) instance.releasedBody = ZDOID.None;
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, (sender, pkg) => { if (RunSnapshot.FromHost(sender)) Receive(pkg); });
        }

        // A lease, not a flag. UDP does not promise one packet's order or delivery.
        internal static void Receive(ZPackage pkg)
        {
            // Fields are read in the host's write order: run, sequence, watch flag, centre, seat,
            // radius, count, then count id and name pairs.
            int run = pkg.ReadInt();
            long seq = pkg.ReadLong();
            bool watch = pkg.ReadBool();
            Vector3 arenaCenter = pkg.ReadVector3();
            Vector3 arenaSeat = pkg.ReadVector3();
            float arenaRadius = pkg.ReadSingle();
            int count = pkg.ReadInt();
            // All checks run before lease.Accept, so a malformed packet never advances the
            // sequence or renews the lease.
            if (count < 0 || count > 64) return;
            if (!Finite(arenaCenter) || !Finite(arenaSeat) || float.IsNaN(arenaRadius) || float.IsInfinity(arenaRadius) || arenaRadius <= 0f) return;
            var received = new List<Target>();
            for (int i = 0; i < count; i++) received.Add(new Target(pkg.ReadZDOID(), pkg.ReadString()));
            if (!lease.Accept(RunSnapshot.ActiveRun, run, seq, watch, Time.time)) return;
            center = arenaCenter;
            seat = arenaSeat;
            // Keeps the camera bounds usable, e.g. a sent radius of 5 becomes 10 and 400 becomes
            // 150.
            radius = Mathf.Clamp(arenaRadius, 10f, 150f);
            targets.Clear();
            targets.AddRange(received);
            // Applies the change at once instead of waiting for the next Update.
            if (instance) instance.Sync();
        }

        private static bool Finite(Vector3 v) => !float.IsNaN(v.x) && !float.IsInfinity(v.x)
            && !float.IsNaN(v.y) && !float.IsInfinity(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.z);

        internal static void Clear()
        {
            lease.Clear();
            targets.Clear();
            if (instance) instance.StopWatching();
        }

        private void Update() => Sync();

        private void Sync()
        {
            // The seat pose is set only on the change from hidden to showing; later calls keep
            // whatever view the player chose.
            if (!CanWatch) { StopWatching(); return; }
            if (!showing) { showing = true; Sit(); }
            UpdateCaption();
        }

        private void Sit()
        {
            view = View.Seat;
            following = ZDOID.None;
            position = seat;
            // Aims at a point 1.5 above the centre; eulerAngles.x runs from 0 to 360, so 350
            // becomes -10, a slight upward look, matching the ±80 clamp in Render.
            Vector3 angles = Quaternion.LookRotation(center + Vector3.up * 1.5f - seat).eulerAngles;
            yaw = angles.y;
            pitch = angles.x > 180f ? angles.x - 360f : angles.x;
        }

        private void StopWatching()
        {
            // Only a watch that was actually showing marks the body, so a death that was never
            // watched can still open the gallery later.
            if (showing && Player.m_localPlayer && Player.m_localPlayer.IsDead())
                releasedBody = Player.m_localPlayer.GetZDOID();
            showing = false;
            following = ZDOID.None;
            if (caption) Destroy(caption.gameObject);
            caption = null;
            // The held respawn is sent only while the player is still dead and no respawn is
            // pending; the flag is cleared either way.
            if (respawnHeld && Game.instance && !Game.instance.IsShuttingDown()
                && Player.m_localPlayer && Player.m_localPlayer.IsDead() && !Game.instance.WaitingForRespawn())
                Game.instance.RequestRespawn(0f, true);
            respawnHeld = false;
        }

        // Never leave a detached camera, audio position, or held respawn behind.
        private void OnDestroy()
        {
            Clear();
            if (instance == this) instance = null;
        }

        /// <summary>
        /// While any of these has focus, typed keys and mouse movement must not steer the camera.
        /// </summary>
        private static bool InputBlocked() => Console.IsVisible() || Menu.IsVisible()
            || (Chat.instance && Chat.instance.HasFocus()) || TextInput.IsVisible() || InventoryGui.IsVisible()
            || Minimap.IsOpen() || StoreGui.IsVisible() || UnifiedPopup.IsVisible();

        private Character Body(ZDOID id)
        {
            if (id.IsNone() || !ZNetScene.instance) return null;
            GameObject found = ZNetScene.instance.FindInstance(id);
            Character c = found ? found.GetComponent<Character>() : null;
            // Dead or missing characters count as absent, so followers skip fallen teammates.
            return c && !c.IsDead() ? c : null;
        }

        // Only listed teammates who are still alive.
        private void NextTarget()
        {
            // With no current target, old is -1 and the first step lands on index 0; the loop
            // tries each entry once, wrapping, and falls back to the seat when none is alive or
            // the list is empty.
            int old = targets.FindIndex(t => t.Id == following);
            for (int step = 1; step <= targets.Count; step++)
            {
                Target candidate = targets[(old + step) % targets.Count];
                if (!Body(candidate.Id)) continue;
                following = candidate.Id;
                view = View.Follow;
                return;
            }
            Sit();
        }

        private void Render(GameCamera camera, float dt)
        {
            // Opens the view on the first frame, since this patch can run before Update.
            Sync();
            bool canSteer = !InputBlocked();
            if (canSteer)
            {
                if (ZInput.GetKeyDown(KeyCode.Alpha1, false)) Sit();
                if (ZInput.GetKeyDown(KeyCode.Alpha2, false)) view = View.Free;
                if (ZInput.GetKeyDown(KeyCode.Alpha3, false) || ZInput.GetKeyDown(KeyCode.Tab, false)) NextTarget();
                if (view != View.Seat)
                {
                    Vector2 mouse = ZInput.GetMouseDelta();
                    yaw += mouse.x;
                    // Pitch stays within ±80 so the view never flips over; yaw is left unbounded.
                    pitch = Mathf.Clamp(pitch - mouse.y, -80f, 80f);
                }
            }
            Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);

            if (view == View.Seat) position = seat;
            else if (view == View.Free && canSteer)
            {
                // A pressed key gives 1 and its opposite -1; both together cancel to 0.
                float Axis(KeyCode a, KeyCode b) => (ZInput.GetKey(a, false) ? 1f : 0f) - (ZInput.GetKey(b, false) ? 1f : 0f);
                Vector3 moving = rotation * new Vector3(Axis(KeyCode.D, KeyCode.A), 0f, Axis(KeyCode.W, KeyCode.S))
                                 + Vector3.up * Axis(KeyCode.E, KeyCode.Q);
                float speed = ZInput.GetKey(KeyCode.LeftShift, false) ? 22f : 10f;
                // ClampMagnitude keeps diagonal flight at the same speed (W+D gives about 1.41,
                // cut to 1), and capping dt at 0.1 limits a long frame to 1 m at 10 or 2.2 m at
                // 22.
                Vector3 wanted = position + Vector3.ClampMagnitude(moving, 1f) * speed * Mathf.Min(dt, 0.1f);
                position = AvoidWalls(camera, position, Bound(wanted));
            }
            else if (view == View.Follow)
            {
                // A target the host no longer lists is dropped even if the character still lives.
                Character body = targets.Exists(t => t.Id == following) ? Body(following) : null;
                if (!body) { NextTarget(); body = Body(following); }
                if (body)
                {
                    Vector3 look = body.GetCenterPoint() + Vector3.up;
                    // Sits 6 behind the point the view aims at, so the mouse orbits around the
                    // teammate.
                    Vector3 wanted = Bound(look - rotation * Vector3.forward * 6f);
                    // Casting from the teammate outward pulls the camera in front of any wall
                    // between them.
                    position = AvoidWalls(camera, look, wanted);
                }
                else rotation = Quaternion.Euler(pitch, yaw, 0f);
            }

            camera.transform.SetPositionAndRotation(position, rotation);
            UpdateCaption();
        }

        private static Vector3 Bound(Vector3 wanted)
        {
            Vector3 from = wanted - center;
            Vector2 planar = Vector2.ClampMagnitude(new Vector2(from.x, from.z), radius);
            // Clamps horizontally to the radius around the centre and vertically from 1 above it
            // up to max(25, seat height + 10); e.g. a seat 20 above the centre allows up to 30.
            return center + new Vector3(planar.x, Mathf.Clamp(from.y, 1f, Mathf.Max(25f, seat.y - center.y + 10f)), planar.y);
        }

        private static Vector3 AvoidWalls(GameCamera camera, Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            // A 0.25 sphere cast stops 0.1 short of the first blocking hit; moves under about 0.03
            // skip the cast.
            if (delta.sqrMagnitude > 0.001f && Physics.SphereCast(from, 0.25f, delta.normalized,
                out RaycastHit hit, delta.magnitude, camera.m_blockCameraMask, QueryTriggerInteraction.Ignore))
                return from + delta.normalized * Mathf.Max(0f, hit.distance - 0.1f);
            return to;
        }

        private void UpdateCaption()
        {
            // Built once GUIManager's front canvas exists: a strip 5% to 95% across, 90 tall, 40
            // above the bottom edge; StopWatching destroys it.
            if (!caption && GUIManager.CustomGUIFront && GUIManager.Instance != null)
            {
                var obj = new GameObject("FallenGallery", typeof(RectTransform));
                RectTransform rect = (RectTransform)obj.transform;
                rect.SetParent(GUIManager.CustomGUIFront.transform, false);
                rect.anchorMin = new Vector2(0.05f, 0f);
                rect.anchorMax = new Vector2(0.95f, 0f);
                rect.pivot = new Vector2(0.5f, 0f);
                rect.anchoredPosition = new Vector2(0f, 40f);
                rect.sizeDelta = new Vector2(0f, 90f);
                caption = obj.AddComponent<Text>();
                caption.font = GUIManager.Instance.AveriaSerifBold;
                caption.fontSize = 20;
                caption.color = GUIManager.Instance.ValheimBeige;
                caption.alignment = TextAnchor.MiddleCenter;
                caption.raycastTarget = false;
                caption.supportRichText = false;
                obj.AddComponent<Outline>().effectColor = Color.black;
            }
            if (!caption) return;
            string viewName = view == View.Free ? "Free camera" : "Gallery seat";
            // If the followed id is not in the list, Find returns a default Target with a null
            // name, which concatenates as empty text.
            if (view == View.Follow) viewName = "Following " + targets.Find(t => t.Id == following).Name;
            caption.text = "Fallen fighter — " + viewName + " — back at the next break"
                + "\n1: Seat   2: Free camera   3 / Tab: Follow next teammate"
                + "\nMouse: Look   WASD: Fly   Q / E: Down / Up   Shift: Faster";
        }
    }
}
