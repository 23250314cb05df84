/*
 * Puts up and takes down the single outer portal that pairs with the armory's portal. Place checks
 * that the caller is the host or an admin, picks a spot four metres ahead on the ground, and
 * refuses spots near a known arena. It then removes every earlier outer portal through RemoveAll,
 * instantiates a wooden portal, marks its ZDO, gives it the shared tag and hardens it. RemoveAll
 * scans every ZDO of the wooden-portal prefab, loaded or not; on a client, which holds only the
 * ZDOs near it, the host is asked to do the same. The two patches give both gauntlet portals their
 * own hover text and stop anyone renaming them.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValhallaGauntlet.Arena
{
    /// <summary>
    /// The portal to the gauntlet, which the host (or an admin) puts up himself: 'arena portal' where he's
    /// standing. It's a vanilla wooden portal with the same tag as the one in the armory, so it takes you
    /// there and back.
    /// <para>
    /// An arena built before version 0.14.0 has no portal of its own; 'arena rebuild' near it adds one.
    /// </para>
    /// </summary>
    internal static class ArenaPortal
    {
        private const string Prefab = "portal_wood";

        /// <summary>How far ahead of the host it goes.</summary>
        private const float Ahead = 4f;

        /// <summary>A client admin's ask to the host to remove every outer portal but the one named.</summary>
        private const string RemoveRpc = "ValhallaGauntlet_RemovePortals";

        public static string Place()
        {
            Player player = Player.m_localPlayer;
            if (!player || !ZNetScene.instance) return "Load a world first.";
            // The admin flag lets a client admin pass this check, and the placement below then
            // runs on that client.
            if (!ZNet.instance.IsServer() && !SynchronizationManager.Instance.PlayerIsAdmin)
                return "Only the host or an admin can put up the gauntlet's portal.";
            GameObject wood = ZNetScene.instance.GetPrefab(Prefab);
            if (!wood) return "There's no 'portal_wood' in this game to make the portal from.";

            Vector3 forward = player.transform.forward;
            // Pitch is dropped so the portal goes ahead horizontally. When the player looks
            // straight up or down, the flattened vector is near zero and world forward is used
            // instead. Example: forward (0, 0.6, 0.8) becomes (0, 0, 1) after normalising, and the
            // portal lands 4 m that way.
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            forward.Normalize();
            Vector3 at = player.transform.position + forward * Ahead;

            // This 5 m margin is added to KnownArenas' own reach around each table.
            if (KnownArenas.Near(at, 5f))
                return "That's at the arena, which has its own portal, in the armory. Put this one up somewhere else (at the world's spawn, say).";

            // Ground under it, so it doesn't sit in the air.
            if (ZoneSystem.instance.FindFloor(at + Vector3.up * 2f, out float floor)) at.y = floor;

            // One to a world: putting it up again replaces the old one.
            int replaced = RemoveAll();

            // Looking along -forward points the portal's forward axis back at the player.
            GameObject piece = Object.Instantiate(wood, at, Quaternion.LookRotation(-forward));
            ZDO zdo = piece.GetComponent<ZNetView>().GetZDO();
            // Marked as the outer portal rather than as the arena's, so it is protected but has no
            // role.
            zdo.Set(ArenaPieces.OuterPortalKey, 1);
            ArenaPieces.SetPortalTag(zdo);
            ArenaPieces.Harden(piece);
            // A client only holds the ZDOs near him, so the host removes the old portals he can't
            // see, all but this new one.
            if (!ZNet.instance.IsServer()) ArenaProps.ToHost(RemoveRpc, zdo.m_uid);

            string moved = replaced > 0 ? " The old one is gone." : "";
            Jotunn.Logger.LogInfo($"Put up the gauntlet's portal at {at}.{moved}");
            return "Put up the gauntlet's portal here." + moved +
                   " It takes you to the portal in the arena's armory, and back. " +
                   "An arena built before version 0.14.0 has none yet: type 'arena rebuild' near it.";
        }

        /// <summary>Takes down the portal the host put up; the armory's own stays.</summary>
        public static string Remove()
        {
            if (!Player.m_localPlayer || !ZNetScene.instance) return "Load a world first.";
            if (!ZNet.instance.IsServer() && !SynchronizationManager.Instance.PlayerIsAdmin)
                return "Only the host or an admin can take down the gauntlet's portal.";
            if (!ZNet.instance.IsServer())
            {
                // A client only holds the ZDOs near him; the host takes down the portal wherever it is.
                ArenaProps.ToHost(RemoveRpc, ZDOID.None);
                return "Asked the host to take down the gauntlet's portal. The armory's own stays.";
            }
            return RemoveAll() > 0 ? "Took down the gauntlet's portal. The armory's own stays." :
                "There's no gauntlet portal outside the arena.";
        }

        /// <summary>
        /// Every peer registers the ask; only the host, which holds every ZDO, acts on it.
        /// </summary>
        public static void RegisterRpc()
        {
            ZRoutedRpc.instance.Register<ZDOID>(RemoveRpc, (long sender, ZDOID keep) =>
            {
                if (ZNet.instance && ZNet.instance.IsServer()) RemoveAll(keep);
            });
        }

        /// <summary>Looks through every wooden portal in the world, loaded or not, and removes the tagged ones but <c>keep</c>.</summary>
        private static int RemoveAll(ZDOID keep = default)
        {
            // Collected first, then removed.
            List<ZDO> zdos = new List<ZDO>();
            // The iterative call returns false until it has walked every ZDO, advancing seen on
            // each call, so the empty loop drains it in one go.
            int seen = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Prefab, zdos, ref seen)) { }

            int gone = 0;
            // The HashSet makes a ZDO listed twice be destroyed and counted only once.
            foreach (ZDO zdo in new HashSet<ZDO>(zdos))
            {
                // Other wooden portals, the one to keep, and ZDOs that are no longer valid, are skipped.
                if (!zdo.IsValid() || zdo.GetInt(ArenaPieces.OuterPortalKey, 0) != 1 || zdo.m_uid == keep) continue;
                ZNetView nview = ZNetScene.instance.FindInstance(zdo);
                if (nview)
                {
                    // Ownership is claimed before destroying, just as the unloaded branch below
                    // sets the owner before DestroyZDO.
                    nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(nview.gameObject);
                }
                else
                {
                    // Not loaded here: take it over and destroy its ZDO directly.
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(zdo);
                }
                gone++;
            }
            return gone;
        }

        [HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
        private static class HoverText
        {
            private static void Postfix(TeleportWorld __instance, ref string __result)
            {
                ZNetView nview = __instance.m_nview;
                bool inner = ArenaPieces.IsArena(nview);
                if (!inner && !ArenaPieces.IsOuterPortal(nview)) return;
                // HaveTarget tells whether the tag found a partner. If not, the text says how to
                // make the missing end.
                bool has = __instance.HaveTarget();
                if (inner)
                    __result = "Portal out of the gauntlet\n<size=14>" +
                               (has
                                    ? "Walk through it to its other end, and come back the same way."
                                    : "It goes nowhere yet. The host puts up its other end (at the world's spawn, say) with: arena portal") +
                               "</size>";
                else
                    __result = "Portal to the Valhalla Gauntlet\n<size=14>" +
                               (has
                                    ? "Walk through it to the arena's armory."
                                    : "It goes nowhere yet: the arena's armory needs its portal. Type 'arena rebuild' near the arena.") +
                               "</size>";
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "Interact")]
        private static class KeepTag
        {
            private static bool Prefix(TeleportWorld __instance, Humanoid human, bool hold, ref bool __result)
            {
                if (!ArenaPieces.IsProtected(__instance.m_nview)) return true;
                // Only a tap by the local player shows the message, and holding does nothing.
                // __result true reports the interaction as handled while the vanilla rename is
                // skipped.
                if (!hold && human == Player.m_localPlayer)
                    human.Message(MessageHud.MessageType.Center,
                        "The gauntlet's portal keeps its name. Walk through it to travel.");
                __result = true;
                return false;
            }
        }
    }
}
