/*
 * Marks vanilla pieces as belonging to an arena through keys in their ZDO, and keeps them that
 * way. Tag writes the marks once, when a piece is built. Harden sets component fields that exist
 * only in memory, so they must be set again each time a piece loads, and the Piece.Awake patch
 * does this. The Harmony prefixes below use IsProtected to skip the vanilla damage and removal
 * handlers for both arena pieces and the outer portal. Tables are passed to KnownArenas from both
 * Tag and Awake, and its Register ignores repeats.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValhallaGauntlet.Arena
{
    /// <summary>
    /// The arena's furniture is real vanilla pieces, marked as the arena's in their ZDO.
    /// <para>
    ///   - each one carries a role string in its ZDO, and tables register with <see cref="KnownArenas"/>
    ///     as they come alive;
    /// </para>
    /// <para>
    ///   - no one can remove or damage them: fires never run out or go out in the rain, stations need
    ///     no roof or fire and work at full level, and the loot chests are bigger.
    /// </para>
    /// </summary>
    internal static class ArenaPieces
    {
        /// <summary>The tag both gauntlet portals carry, so they connect to each other.</summary>
        public const string PortalTag = "Valhalla Gauntlet";

        /// <summary>
        /// The smallest chest grid, in slots: 8 columns by 4 rows. Harden only grows a chest to
        /// this size and never shrinks a larger one.
        /// </summary>
        private const int SpoilsWidth = 8;
        private const int SpoilsHeight = 4;

        /// <summary>The level the arena's crafting stations work at.</summary>
        public const int StationLevel = 4;

        /// <summary>
        /// ZDO keys hashed from fixed strings with the stable hash, so every peer computes the same
        /// int. ArenaKey and OuterPortalKey hold 1 when set, and RoleKey holds a role string such
        /// as "table", "portal" or "chest".
        /// </summary>
        public static readonly int ArenaKey = "ValhallaGauntlet.Arena".GetStableHashCode();
        public static readonly int RoleKey = "ValhallaGauntlet.Role".GetStableHashCode();
        public static readonly int CenterKey = "ValhallaGauntlet.Center".GetStableHashCode();
        public static readonly int YawKey = "ValhallaGauntlet.Yaw".GetStableHashCode();
        public static readonly int SegmentsKey = "ValhallaGauntlet.Segments".GetStableHashCode();
        public static readonly int RowsKey = "ValhallaGauntlet.Rows".GetStableHashCode();
        public static readonly int StationsKey = "ValhallaGauntlet.Stations".GetStableHashCode();
        public static readonly int OuterPortalKey = "ValhallaGauntlet.OuterPortal".GetStableHashCode();

        public static bool IsArena(ZNetView nview)
        {
            // A missing view, or a view without a ZDO, counts as not the arena's, so the patches
            // fall through to vanilla behaviour.
            if (!nview) return false;
            ZDO zdo = nview.GetZDO();
            return zdo != null && zdo.GetInt(ArenaKey, 0) == 1;
        }

        /// <summary>The portal the host puts up outside the arena: see <see cref="ArenaPortal"/>.</summary>
        public static bool IsOuterPortal(ZNetView nview)
        {
            if (!nview) return false;
            ZDO zdo = nview.GetZDO();
            return zdo != null && zdo.GetInt(OuterPortalKey, 0) == 1;
        }

        /// <summary>
        /// Both kinds of piece are shielded from damage and removal. Only IsArena pieces get
        /// full-level stations and fires that stay lit in rain.
        /// </summary>
        public static bool IsProtected(ZNetView nview) { return IsArena(nview) || IsOuterPortal(nview); }

        /// <summary>
        /// Writes to the new piece's ZDO, so it needs a piece with a ZNetView and a live ZDO. A
        /// null or empty role still marks the piece as the arena's but stores no role.
        /// </summary>
        public static void Tag(GameObject piece, string role)
        {
            ZDO zdo = piece.GetComponent<ZNetView>().GetZDO();
            zdo.Set(ArenaKey, 1);
            if (!string.IsNullOrEmpty(role)) zdo.Set(RoleKey, role);
            if (role == "portal") SetPortalTag(zdo);
            Harden(piece);
            if (role == "table") KnownArenas.Register(piece.GetComponent<ZNetView>());
        }

        public static void SetPortalTag(ZDO zdo)
        {
            // Both gauntlet portals carry this same tag, which is what pairs the armory's portal
            // with the outer one. On the server, the portal links are then marked for recomputing.
            zdo.Set(ZDOVars.s_tag, PortalTag);
            zdo.Set(ZDOVars.s_tagauthor, "");
            if (ZNet.instance && ZNet.instance.IsServer()) ZDOMan.instance.SetDirtyPortals();
        }

        /// <summary>What every Awake and every Tag do, so a built arena is hardened again each time its pieces load.</summary>
        public static void Harden(GameObject piece)
        {
            Piece buildable = piece.GetComponent<Piece>();
            if (buildable) buildable.m_canBeRemoved = false;

            WearNTear wear = piece.GetComponent<WearNTear>();
            if (wear)
            {
                wear.m_noRoofWear = false;
                wear.m_noSupportWear = false;
            }

            ZNetView nview = piece.GetComponent<ZNetView>();
            foreach (Fireplace fire in piece.GetComponentsInChildren<Fireplace>())
            {
                fire.m_infiniteFuel = true;
                // Only the ZDO's owner tops up the fuel, so other peers don't write it too.
                // Example: a fire at 3 of 10 fuel is set to 10.
                if (nview && nview.IsOwner() &&
                    nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) < fire.m_maxFuel)
                    nview.GetZDO().Set(ZDOVars.s_fuel, fire.m_maxFuel);
            }

            foreach (CraftingStation station in piece.GetComponentsInChildren<CraftingStation>())
            {
                station.m_craftRequireRoof = false;
                station.m_craftRequireFire = false;
            }

            foreach (TeleportWorld portal in piece.GetComponentsInChildren<TeleportWorld>())
                portal.m_allowAllItems = true;

            // The loot chests get bigger than the smallest chest.
            Container container = piece.GetComponentInChildren<Container>();
            // The chest check reads the role from the ZDO, so a piece without a view or ZDO never
            // grows.
            ZDO zdo = nview ? nview.GetZDO() : null;
            if (container && zdo != null && zdo.GetString(RoleKey, "") == "chest")
            {
                // Example: a 5x3 chest becomes 8x4, and a 10x2 chest becomes 10x4.
                container.m_width = Mathf.Max(container.m_width, SpoilsWidth);
                container.m_height = Mathf.Max(container.m_height, SpoilsHeight);
                // The GUI lays out from the inventory, not the container, so the two have to agree.
                Inventory inventory = container.GetInventory();
                if (inventory != null)
                {
                    inventory.m_width = Mathf.Max(inventory.m_width, container.m_width);
                    inventory.m_height = Mathf.Max(inventory.m_height, container.m_height);
                }
            }
        }

        /// <summary>The arena's stations work at full level.</summary>
        [HarmonyPatch(typeof(CraftingStation), "GetLevel")]
        private static class StationAtFullLevel
        {
            private static void Postfix(CraftingStation __instance, ref int __result)
            {
                // Only raises the level. An arena station already at 4 or higher keeps its own
                // value, and stations outside the arena are left as they are.
                if (__result < StationLevel && IsArena(__instance.m_nview))
                    __result = StationLevel;
            }
        }

        /// <summary>
        /// Hardens every arena piece as it comes alive, and registers the tables (loading a save, or being built).
        /// </summary>
        [HarmonyPatch(typeof(Piece), "Awake")]
        private static class PieceAwake
        {
            private static void Postfix(Piece __instance)
            {
                // Runs for every piece in the game, so non-arena pieces return at once. The outer
                // portal is hardened too but never registered, because it stores no role.
                if (!IsProtected(__instance.m_nview)) return;
                Harden(__instance.gameObject);
                if (__instance.m_nview.GetZDO().GetString(RoleKey, "") == "table")
                    KnownArenas.Register(__instance.m_nview);
            }
        }

        /// <summary>
        /// Rain doesn't put the arena's fires out.
        /// </summary>
        [HarmonyPatch(typeof(Fireplace), "CheckWet")]
        private static class FiresStayLit
        {
            private static bool Prefix(Fireplace __instance)
            {
                // Returning false skips the vanilla wetness check entirely, and m_wet is forced
                // off each time that check would have run.
                if (!IsArena(__instance.m_nview)) return true;
                __instance.m_wet = false;
                return false;
            }
        }

        /// <summary>
        /// Skipping the damage RPC means no hit reaches a protected piece, whichever peer sends it.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        private static class NoHits
        {
            private static bool Prefix(WearNTear __instance) { return !IsProtected(__instance.m_nview); }
        }

        [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
        private static class NoDamage
        {
            /// <summary>
            /// Setting __result to false tells the caller that no damage was applied.
            /// </summary>
            private static bool Prefix(WearNTear __instance, ref bool __result)
            {
                if (!IsProtected(__instance.m_nview)) return true;
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Drops the removal RPC for protected pieces, in addition to m_canBeRemoved being false.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "RPC_Remove")]
        private static class NoRemove
        {
            private static bool Prefix(WearNTear __instance) { return !IsProtected(__instance.m_nview); }
        }
    }
}
