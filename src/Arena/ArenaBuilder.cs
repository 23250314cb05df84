/*
 * Turns an ArenaLayout into networked game objects around the local player, and finds, reports on
 * or removes them later. Build and Rebuild share one pipeline. CheckSite samples the ground over
 * the layout's shape and picks a floor height. ClearSite removes natural objects and unowned
 * pieces, and LevelGround flattens and paves the terrain to that floor. PlacePieces then
 * instantiates each placement, rotated by the site's yaw. Only the centre table stores the site's
 * data, so later commands find the arena again through FindTable and Within rather than any stored
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using ValhallaGauntlet.Run;

namespace ValhallaGauntlet.Arena;

/// <summary>
/// Places and removes an arena.  The layout is pure geometry (ArenaLayout);
/// this class turns it into pieces on the loaded zones, using the pieces the
/// player can build with.
///
/// Everything works relative to the site, so the piece positions are written
/// once and land correctly wherever the player stands.  Yaw 0 puts the
/// armory on the site's north.
///
/// The centre table carries the site's data (centre, facing and size); the
/// other pieces are found again by their arena tag.
/// </summary>
internal static class ArenaBuilder
{
    /// <summary>Trees, rocks and plants cleared from the site.</summary>
    private static readonly Type[] Clearable =
    {
        typeof(TreeBase), typeof(TreeLog), typeof(MineRock), typeof(MineRock5),
        typeof(Destructible), typeof(Pickable), typeof(PickableItem),
    };

    /// <summary>Things the arena must not be built over.</summary>
    private static readonly Type[] Landmarks =
    {
        typeof(Teleport), typeof(OfferingBowl), typeof(Vegvisir), typeof(Trader), typeof(RuneStone),
    };

    /// <summary>How far the floor may be levelled above or below the ground
    /// inside the walls.</summary>
    private const float MaxLevelDelta = 8f;

    /// <summary>
    /// Horizontal radius, in metres, that FindTable and Clear scan for arena pieces; a
    /// table farther than this from the player is not found, so Build will allow a second arena
    /// there.
    /// </summary>
    internal const float SearchRadius = 150f;

    /// <summary>
    /// Builds a new arena centred on the local player. The order matters: the site is fully checked
    /// before anything is destroyed, and the ground is levelled before pieces are placed so they
    /// sit on the final floor. The player is moved last, because levelling may have raised or
    /// lowered the ground under them.
    /// </summary>
    public static void Build()
    {
        Player player = Player.m_localPlayer;
        if (!player) { Print("Load a world first."); return; }
        // The host always passes; a client passes only when the synchronization manager reports it
        // as an admin.
        if (!ZNet.instance.IsServer() && !SynchronizationManager.Instance.PlayerIsAdmin)
        {
            Print("Only the host or an admin can build the arena."); return;
        }

        // one arena per site
        Vector3 around = player.transform.position;
        ZNetView existing = FindTable(around, out int _);
        // Only a centre table in range blocks a new build; tagged arena pieces without a table do
        // not.
        if (existing)
        {
            float away = Vector3.Distance(existing.transform.position, player.transform.position);
            Print($"There's already an arena {away:0} m from here. Type 'arena clear' near it first.");
            return;
        }

        ArenaLayout layout = new ArenaLayout(GauntletConfig.WallSegments.Value,
            GauntletConfig.WallRows.Value, GauntletConfig.Stations.Value);
        Vector3 center = player.transform.position;
        // The layout puts the armory on +Z at yaw 0, so rotating every piece by this yaw puts the
        // armory straight ahead of the player.
        float yaw = player.transform.rotation.eulerAngles.y; // the way the player faces becomes the armory side
        // Two metres past the furthest piece, so the checks, clearing and levelling reach beyond
        // every piece.
        float radius = layout.Footprint + 2f;

        if (!CheckSite(layout, center, yaw, radius, out float floor, out string problem))
        {
            Print(problem);
            return;
        }

        int cleared = ClearSite(center, radius);
        LevelGround(center, floor, radius);
        // The origin takes the chosen floor height, not the player's height, so every piece height
        // is measured from the levelled ground.
        Vector3 origin = new Vector3(center.x, floor, center.z);
        int placed = PlacePieces(layout, origin, yaw, out List<string> missing);

        // Levelling can leave the floor above or below the player's feet; beyond 0.3 m the player
        // is put back on the floor at the centre, 0.2 m above it.
        if (Mathf.Abs(player.transform.position.y - floor) > 0.3f)
        {
            player.TeleportTo(origin + Vector3.up * 0.2f, player.transform.rotation, false);
        }

        Print($"Built the arena: {placed} pieces, {2f * layout.Apothem:0} m across, floor at {floor:0.0} m. " +
              $"Cleared {cleared} trees, rocks and plants. The armory is straight ahead, through the iron gate.");
        if (missing.Count > 0)
        {
            // A prefab that is missing is recorded once per placement, so a missing wall prefab
            // would otherwise be listed dozens of times.
            Print($"Missing prefabs (skipped): {string.Join(", ", missing.Distinct())}");
        }
    }

    /// <summary>Removes the arena pieces, leaving the levelled terrain.</summary>
    public static void Clear()
    {
        Player player = Player.m_localPlayer;
        if (!player) { Print("Load a world first."); return; }
        if (!ZNet.instance.IsServer() && !SynchronizationManager.Instance.PlayerIsAdmin)
        {
            Print("Only the host or an admin can remove the arena."); return;
        }
        // Clear and Rebuild both refuse while a run is active; Build does not check this.
        if (GauntletRun.Instance && GauntletRun.Instance.IsActive)
        {
            Print("A run is on. Type 'arena stop' first."); return;
        }

        // The scan is centred on the player, not on a table, so it removes every tagged arena
        // piece within SearchRadius, even with no table among them; terrain changes are not
        // undone.
        List<ZNetView> arena = Within(player.transform.position, SearchRadius).Where(ArenaPieces.IsArena).ToList();
        if (arena.Count == 0) { Print($"No arena within {SearchRadius:0} m."); return; }

        foreach (ZNetView nview in arena)
        {
            // Each object is claimed before it is destroyed, the same pattern used in Rebuild and
            // ClearSite.
            nview.ClaimOwnership();
            ZNetScene.instance.Destroy(nview.gameObject);
        }
        Print($"Removed {arena.Count} arena pieces. The ground stays levelled and paved.");
    }

    /// <summary>Replaces the arena in place - keeps the ground under it and
    /// the records stored on the centre table.</summary>
    public static void Rebuild()
    {
        Player player = Player.m_localPlayer;
        if (!player) { Print("Load a world first."); return; }
        if (!ZNet.instance.IsServer() && !SynchronizationManager.Instance.PlayerIsAdmin)
        {
            Print("Only the host or an admin can rebuild the arena."); return;
        }
        if (GauntletRun.Instance && GauntletRun.Instance.IsActive)
        {
            Print("A run is on. Type 'arena stop' first."); return;
        }

        ZNetView existing = FindTable(player.transform.position, out int _);
        if (!existing)
        {
            Print($"No arena within {SearchRadius:0} m. Build one with: arena build"); return;
        }

        // The site's centre, yaw and records must be read now, because the table itself is among
        // the pieces destroyed below.
        ZDO site = existing.GetZDO();
        // Falls back to the table's own position when no centre was stored.
        Vector3 center = site.GetVec3(ArenaPieces.CenterKey, existing.transform.position);
        float yaw = site.GetFloat(ArenaPieces.YawKey, 0f);
        Dictionary<Difficulty, (int Wins, string Code)> records = GauntletScore.ReadRecords(site);

        // The size comes from the current config, not from the stored values, so a rebuild can
        // resize the arena while the stored centre and yaw keep its place and facing.
        ArenaLayout layout = new ArenaLayout(GauntletConfig.WallSegments.Value,
            GauntletConfig.WallRows.Value, GauntletConfig.Stations.Value);
        float radius = layout.Footprint + 2f;
        // The floor that CheckSite computes is discarded; the ground is levelled back to center.y,
        // the origin stored at build time.
        if (!CheckSite(layout, center, yaw, radius, out float _, out string problem))
        {
            Print(problem); return;
        }

        // Old pieces are found around the stored centre, not around the player, and only as far
        // as this arena reaches as built or as it will be, so a neighbouring arena's pieces stay.
        float reach = Mathf.Max(radius, new ArenaLayout(site.GetInt(ArenaPieces.SegmentsKey),
            site.GetInt(ArenaPieces.RowsKey), site.GetInt(ArenaPieces.StationsKey)).Footprint + 2f);
        List<ZNetView> old = Within(center, reach).Where(ArenaPieces.IsArena).ToList();
        foreach (ZNetView nview in old)
        {
            nview.ClaimOwnership();
            ZNetScene.instance.Destroy(nview.gameObject);
        }

        // the ground keeps the floor the arena was built on
        ClearSite(center, radius);
        LevelGround(center, center.y, radius);
        // Passing the saved records makes the new table carry them; Build passes none.
        int placed = PlacePieces(layout, center, yaw, out List<string> missing, records);

        Print($"Rebuilt the arena in place: removed {old.Count} old pieces, placed {placed}.");
        if (missing.Count > 0)
        {
            Print($"Missing prefabs (skipped): {string.Join(", ", missing.Distinct())}");
        }
    }

    /// <summary>
    /// Reports the arena found near the player. The layout is rebuilt from the sizes stored on the
    /// table, not from the config, so it describes the arena as it was built. The total piece count
    /// includes placements that were skipped for missing prefabs, so the loaded count can fall
    /// short even when everything is loaded.
    /// </summary>
    public static void Info()
    {
        Player player = Player.m_localPlayer;
        if (!player) { Print("Load a world first."); return; }

        ZNetView existing = FindTable(player.transform.position, out int _);
        if (!existing)
        {
            Print($"No arena within {SearchRadius:0} m. Stand where you want its centre, face where the " +
                  "armory should go, and type: arena build");
            return;
        }
        ZDO site = existing.GetZDO();
        Vector3 center = site.GetVec3(ArenaPieces.CenterKey, existing.transform.position);
        ArenaLayout layout = new ArenaLayout(site.GetInt(ArenaPieces.SegmentsKey),
            site.GetInt(ArenaPieces.RowsKey), site.GetInt(ArenaPieces.StationsKey));
        float away = Vector3.Distance(player.transform.position, center);
        // Counted within the arena's own reach, so a neighbouring arena's pieces aren't counted too.
        int pieces = Within(center, layout.Footprint + 2f).Count(ArenaPieces.IsArena);
        // Each wall row is 2 m, so the wall height is twice the row count.
        Print($"Arena centre {center.x:0}, {center.z:0} (floor {center.y:0.0} m), {away:0} m from you. " +
              $"{2f * layout.Apothem:0} m across, walls {2 * layout.Rows} m high, {layout.Stations} gear stations, " +
              $"{layout.SpawnPoints.Count} spawn pens. {pieces} of its {layout.Pieces.Count} pieces are loaded.");
    }

    // --- site checks ----------------------------------------------------------

    /// <summary>Refuses sites the build can't finish on: unloaded ground,
    /// too uneven, under water, a no-build location, a landmark or built
    /// pieces in the way.</summary>
    private static bool CheckSite(ArenaLayout layout, Vector3 center, float yaw, float radius,
        out float floor, out string problem)
    {
        // The floor starts at the centre's height so the out value is set even when the check
        // fails.
        floor = center.y;
        problem = null;

        Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
        float lowest = float.MaxValue, highest = float.MinValue;
        // Samples a 2 m grid over the square around the centre, keeping only points the layout
        // covers and rotating them into the world by the yaw. Radius 50 gives 51 by 51 = 2601
        // candidate points.
        for (float x = -radius; x <= radius; x += 2f)
        {
            for (float z = -radius; z <= radius; z += 2f)
            {
                Vector3 point = new Vector3(x, 0f, z);
                if (!layout.Covers(point)) { continue; }
                Vector3 world = center + rotation * point;
                // A failed height lookup is treated as ground not loaded yet.
                if (!Heightmap.GetHeight(world, out float height))
                {
                    problem = "Part of the area isn't loaded yet. Wait a moment and try again."; return false;
                }
                lowest = Mathf.Min(lowest, height);
                highest = Mathf.Max(highest, height);
                if (Location.IsInsideNoBuildLocation(world))
                {
                    problem = "Too close to a place where building isn't allowed (such as the start, a trader or a boss altar)."; return false;
                }
            }
        }
        // the floor can be levelled at most MaxLevelDelta above the lowest and
        // below the highest ground, so the spread may be twice that
        if (highest - lowest > 2f * MaxLevelDelta)
        {
            problem = $"The ground inside the walls would vary by {highest - lowest:0} m, and the arena can " +
                      $"only even out {2f * MaxLevelDelta:0} m. Find flatter ground, face another way, or lower WallSegments in the config.";
            return false;
        }
        // the floor follows the ground under the centre, within reach of the rest
        Heightmap.GetHeight(center, out float under);
        // Example: ground under the centre at 30 m, site ground from 20 to 34 m. The range is 34 -
        // 8 = 26 to 20 + 8 = 28, so the floor is 28. The earlier spread test keeps this range from
        // inverting.
        floor = Mathf.Clamp(under, highest - MaxLevelDelta, lowest + MaxLevelDelta);
        // keep the floor above the water
        float sea = ZoneSystem.instance.m_waterLevel;
        // Example: sea level 30 and lowest ground 20 give a floor of 31, which is more than 28 (20
        // + 8), so the site is rejected.
        if (floor < sea + 1f)
        {
            floor = sea + 1f;
            if (floor > lowest + MaxLevelDelta)
            {
                problem = "Too much of the area is under water. Move further inland."; return false;
            }
        }

        // This test covers the whole circle of the given radius, not just the layout's shape.
        // Landmarks stop it at once, while player-built pieces are counted so they can be reported
        // together.
        int built = 0;
        foreach (ZNetView nview in Within(center, radius))
        {
            // Searches children too, so a landmark whose component sits on a child object is still
            // found.
            if (Landmarks.Any(t => nview.GetComponentInChildren(t)))
            {
                problem = $"There's a landmark in the way ({Utils.GetPrefabName(nview.gameObject)}). Build somewhere else.";
                return false;
            }
            Piece piece = nview.GetComponent<Piece>();
            if (piece && piece.IsPlacedByPlayer()) { built++; }
        }
        if (built > 0)
        {
            problem = $"{built} built pieces are inside the arena's {2f * radius:0} m footprint. " +
                      "Build somewhere else or move them.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Destroys natural objects and pieces not placed by a player within the radius, and returns
    /// how many were removed. Creatures and players are skipped, and so is the outer portal.
    /// Player-built pieces are never removed; Build and Rebuild call CheckSite first, and it
    /// refuses a site that has them.
    /// </summary>
    private static int ClearSite(Vector3 center, float radius)
    {
        List<ZNetView> doomed = new List<ZNetView>();
        foreach (ZNetView nview in Within(center, radius))
        {
            if (nview.GetComponent<Character>()) { continue; }
            if (ArenaPieces.IsOuterPortal(nview)) { continue; }
            Piece piece = nview.GetComponent<Piece>();
            // && binds tighter than ||, so an object is removed if it is a piece not placed by a
            // player, or if it carries any clearable component.
            if (piece && !piece.IsPlacedByPlayer() ||
                Clearable.Any(t => nview.GetComponent(t)))
            {
                doomed.Add(nview);
            }
        }
        foreach (ZNetView nview in doomed)
        {
            nview.ClaimOwnership();
            ZNetScene.instance.Destroy(nview.gameObject);
        }
        return doomed.Count;
    }

    /// <summary>
    /// Flattens a circle of the given radius to the floor height and paves it. The same operation
    /// runs on every heightmap zone overlapping the circle, because a site can span zone borders.
    /// The target's y carries the floor height.
    /// </summary>
    private static void LevelGround(Vector3 center, float floor, float radius)
    {
        TerrainOp.Settings settings = new TerrainOp.Settings
        {
            m_level = true, m_levelRadius = radius, m_square = false,
            m_levelOffset = 0f, m_raise = false, m_smooth = false,
            m_paintCleared = true, m_paintType = TerrainModifier.PaintType.Paved,
            m_paintRadius = radius, m_paintStrength = 1f, m_paintExp = 0.01f,
            m_paintHeightCheck = false, m_halfOffset = false,
        };
        List<Heightmap> zones = new List<Heightmap>();
        Heightmap.FindHeightmap(center, radius, zones);
        Vector3 target = new Vector3(center.x, floor, center.z);
        foreach (Heightmap zone in zones)
        {
            TerrainComp compiler = zone.GetAndCreateTerrainCompiler();
            if (!compiler) { continue; }
            // Claims each zone's terrain data before changing it; zones without terrain data are
            // skipped.
            if (!compiler.IsOwner()) { compiler.m_nview.ClaimOwnership(); }
            compiler.DoOperation(target, Vector3.zero, settings);
        }
    }

    // --- placing --------------------------------------------------------------

    private static int PlacePieces(ArenaLayout layout, Vector3 origin, float yaw, out List<string> missing,
        Dictionary<Difficulty, (int Wins, string Code)> records = null)
    {
        // Each placement's local position is rotated by the site's yaw and offset by the origin,
        // and its own yaw is added to the site's. Prefabs are looked up by name; missing ones are
        // recorded and skipped so the rest of the arena still builds.
        missing = new List<string>();
        Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
        int placed = 0;
        foreach (Placement piece in layout.Pieces)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(piece.Prefab);
            // fall back to the wood chest when the wardrobe isn't there
            if (!prefab && piece.Prefab == ArenaLayout.Wardrobe) { prefab = ZNetScene.instance.GetPrefab(ArenaLayout.Chest); }
            if (!prefab) { missing.Add(piece.Prefab); continue; }

            GameObject go = UnityEngine.Object.Instantiate(prefab, origin + rotation * piece.Position,
                Quaternion.Euler(0f, yaw + piece.Yaw, 0f));
            ArenaPieces.Tag(go, piece.Role);
            placed++;

            // Only the table gets the site keys, which makes it the one piece that FindTable, Info
            // and Rebuild read.
            if (piece.Role == ArenaLayout.RoleTable)
            {
                ZDO site = go.GetComponent<ZNetView>().GetZDO();
                site.Set(ArenaPieces.CenterKey, origin);
                site.Set(ArenaPieces.YawKey, yaw);
                site.Set(ArenaPieces.SegmentsKey, layout.Segments);
                site.Set(ArenaPieces.RowsKey, layout.Rows);
                site.Set(ArenaPieces.StationsKey, layout.Stations);
                GauntletScore.WriteRecords(site, records);
            }
        }
        return placed;
    }

    /// <summary>The centre table, and how many arena pieces are loaded.
    /// When several tables are in range, the last one found wins.</summary>
    internal static ZNetView FindTable(Vector3 near, out int pieces)
    {
        // Counts every tagged arena piece within SearchRadius and picks the table out by the role
        // stored in its network data.
        ZNetView table = null;
        pieces = 0;
        foreach (ZNetView nview in Within(near, SearchRadius))
        {
            if (!ArenaPieces.IsArena(nview)) { continue; }
            pieces++;
            if (nview.GetZDO().GetString(ArenaPieces.RoleKey, "") == ArenaLayout.RoleTable)
            {
                table = nview;
            }
        }
        return table;
    }

    /// <summary>The valid network objects within a horizontal radius.</summary>
    internal static List<ZNetView> Within(Vector3 center, float radius)
    {
        List<ZNetView> found = new List<ZNetView>();
        // Scans every registered network instance, so the cost grows with the number of loaded
        // objects.
        foreach (ZNetView nview in ZNetScene.instance.m_instances.Values)
        {
            if (!nview || !nview.IsValid()) { continue; }
            Vector3 delta = nview.transform.position - center;
            // Only x and z count, so height differences never exclude a piece; squared distances
            // avoid a square root. A piece 3 m across and 4 m along is 5 m away, inside a radius
            // of 5.
            if (delta.x * delta.x + delta.z * delta.z <= radius * radius) { found.Add(nview); }
        }
        return found;
    }

    /// <summary>
    /// All messages go out through ArenaCommand.Print.
    /// </summary>
    private static void Print(string message) => ArenaCommand.Print(message);
}
