/*
 * Describes an arena as a list of prefab placements relative to its centre, plus marker points for
 * spawns, pen mouths, station fronts and the gate, and creates no game objects. The constructor
 * first settles the sizes and derives the octagon's measurements. It then adds the eight sides
 * with their corners, the armory and the cover, and measures Footprint last from the finished
 * list. Side n faces bearing n × 45°; side 0 is the armory side and odd sides carry pens. Covers
 * and InArmory test points in the same local frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValhallaGauntlet.Arena;

/// <summary>One piece of an arena, relative to its centre.</summary>
internal readonly struct Placement
{
    public readonly string Prefab;
    public readonly Vector3 Position;
    public readonly float Yaw;
    public readonly string Role;

    /// <summary>
    /// Role stays null for pieces with no special part; the builder passes it to ArenaPieces.Tag
    /// either way.
    /// </summary>
    public Placement(string prefab, Vector3 position, float yaw, string role = null)
    {
        Prefab = prefab;
        Position = position;
        Yaw = yaw;
        Role = role;
    }
}

/// <summary>
/// Pure geometry for the arena: an octagonal wall with pens on alternate
/// sides, cover inside the ring, and an armory behind one wall holding the
/// gear stations.  No game objects - the builder resolves the prefabs and
/// places them relative to the site's centre and facing.
///
/// Yaw 0 is the armory side (+Z), entered through an iron gate.
/// </summary>
internal sealed class ArenaLayout
{
    // every piece here is buildable by the player
    public const string Wall = "stone_wall_4x2";
    public const string Pillar = "stone_pillar";
    public const string Block1 = "stone_wall_1x1";
    public const string Block2 = "stone_wall_2x1";
    public const string Gate = "iron_grate";
    public const string Column = "blackmarble_column_3";
    public const string Brazier = "piece_brazierfloor01";
    public const string Torch = "piece_groundtorch";
    public const string ArmorStand = "ArmorStand";
    public const string ItemStand = "itemstand";
    public const string Table = "piece_table_oak";
    public const string Workbench = "piece_workbench";
    public const string Forge = "forge";
    public const string BlackForge = "blackforge";
    public const string MageTable = "piece_magetable";
    public const string Chest = "piece_chest";
    /// <summary>
    /// When this prefab is not registered, the builder places Chest in its place.
    /// </summary>
    public const string Wardrobe = "piece_chest_warderobe";
    public const string Portal = "portal_wood";
    public const string Barrel = "piece_chest_barrel";
    // breakroom furnishings
    public const string LoxRug = "rug_fur";
    public const string WolfRug = "rug_wolf";
    public const string Throne = "piece_throne01";
    public const string Bench = "piece_bench01";
    public const string Chair = "piece_chair";
    public const string Banner = "piece_banner01";
    public const string Banner2 = "piece_banner02";
    public const string Maypole = "piece_maypole";
    public const string JackOTurnip = "piece_jackoturnip";
    public const string RuneStone = "ValhallaGauntlet_RuneStone";
    public const string ReadyBell = "ValhallaGauntlet_ReadyBell";

    // roles written into Placement.Role and tagged onto the placed pieces
    public const string RoleTable = "table";
    public const string RoleRuneStone = "runestone";
    public const string RoleBell = "bell";
    /// <summary>
    /// Station pieces get the station index appended, and item stands also a slot number, such as
    /// "armor:2" or "item:2:1".
    /// </summary>
    public const string RoleArmorStand = "armor";
    public const string RoleItemStand = "item";
    public const string RoleChest = "chest";
    public const string RolePortal = "portal";
    public const string RoleBerries = "berries";

    /// <summary>The crafting stations the armory holds.</summary>
    public static readonly string[] CraftingStations =
    {
        Workbench, Forge, BlackForge, MageTable,
    };

    /// <summary>
    /// Half the 45° that each octagon side spans from the centre; these set the apothem and the
    /// corner radius.
    /// </summary>
    private static readonly float Tan22 = Mathf.Tan(22.5f * Mathf.Deg2Rad);
    private static readonly float Cos22 = Mathf.Cos(22.5f * Mathf.Deg2Rad);

    /// <summary>Most gear stations the armory has room for.</summary>
    public const int MaxStations = 8;

    public readonly int Segments;   // wall segments per side (4m each)
    public readonly int Rows;       // wall height in rows (2m each)
    public readonly int Stations;   // gear stations in the armory
    /// <summary>
    /// Four metres per segment.
    /// </summary>
    public readonly float SideLength;
    public readonly float Apothem;  // centre to wall face
    /// <summary>
    /// Centre to the octagon's corners.
    /// </summary>
    public readonly float CornerRadius;

    public Vector3 ArmoryCenter { get; private set; }
    public Vector3 ArmoryEntry { get; private set; }  // just inside the gate
    public Vector3 GateFront { get; private set; }    // just outside it, in the ring
    /// <summary>
    /// Set only at the end of the constructor.
    /// </summary>
    public float Footprint { get; private set; }      // furthest piece from the centre

    public readonly List<Placement> Pieces = new List<Placement>();
    public readonly List<Vector3> SpawnPoints = new List<Vector3>();
    public readonly List<Vector3> PenMouths = new List<Vector3>();
    public readonly List<Vector3> StationFronts = new List<Vector3>();

    /// <summary>
    /// Example with 6 segments: SideLength is 24, Apothem is 24 / (2 × 0.4142) = 28.97 m, and
    /// CornerRadius is 28.97 / 0.9239 = 31.36 m. Odd counts round up, so 5 becomes 6, and anything
    /// below 4 becomes 4.
    /// </summary>
    public ArenaLayout(int segments, int rows, int stations)
    {
        // an even number of segments keeps a post at the centre of each side
        Segments = Mathf.Max(4, segments + (segments & 1));
        // At least three rows, so a wall row still spans the gate gap above the two rows left open
        // there.
        Rows = Mathf.Max(3, rows);
        // At most MaxStations, the number of spots AddStation lays out.
        Stations = Mathf.Clamp(stations, 1, MaxStations);
        SideLength = 4f * Segments;
        Apothem = SideLength / (2f * Tan22);
        CornerRadius = Apothem / Cos22;

        for (int side = 0; side < 8; ++side)
        {
            AddSide(side);
            AddCorner(side);
        }
        AddArmory();
        AddCover();

        // The furthest piece measured flat from the centre, plus 1.5 m; the armory's back wall,
        // 13.5 m past the wall face, usually sets it.
        foreach (Placement piece in Pieces)
        {
            float reach = new Vector2(piece.Position.x, piece.Position.z).magnitude + 1.5f;
            if (reach > Footprint) { Footprint = reach; }
        }
    }

    /// <summary>True over the whole site: the octagon, the armory and the pens.
    /// The builder checks the ground over exactly this shape.</summary>
    public bool Covers(Vector3 p)
    {
        // The octagon part is where eight half-planes overlap, each pushed 1 m past the wall face.
        bool inside = true;
        for (int side = 0; side < 8; ++side)
        {
            if (Vector3.Dot(p, Normal(side * 45f)) > Apothem + 1f) { inside = false; }
        }
        if (inside) { return true; }

        // past the wall face: only the armory and the pens
        for (int side = 0; side < 8; ++side)
        {
            if (side != 0 && !IsPenSide(side)) { continue; }
            float along = Vector3.Dot(p, Tangent(side * 45f));
            float beyond = Vector3.Dot(p, Normal(side * 45f)) - Apothem;
            // The armory rectangle is 18 m wide and 14 m deep, enclosing its walls at ±8.5 m and
            // its back wall at 13.5 m. Each pen is 10 m wide and 10 m deep, enclosing its walls at
            // ±4.5 m and its end wall at 9.5 m.
            float halfWidth = side == 0 ? 9f : 5f;
            float depth = side == 0 ? 14f : 10f;
            if (Mathf.Abs(along) <= halfWidth && beyond >= 0f && beyond <= depth) { return true; }
        }
        return false;
    }

    /// <summary>Inside the armory room.</summary>
    public bool InArmory(Vector3 p)
    {
        // Uses z directly, so it holds in the local frame where side 0 faces +Z; the room spans 1
        // to 13 m past the wall face and ±8 m across, inside its walls.
        float beyond = p.z - Apothem;
        return Mathf.Abs(p.x) <= 8f && beyond >= 1f && beyond <= 13f;
    }

    /// <summary>
    /// Sides 1, 3, 5 and 7, so the four pens face the diagonals 45°, 135°, 225° and 315°.
    /// </summary>
    private static bool IsPenSide(int side) => (side & 1) == 1;

    /// <summary>
    /// Unit vector outward at the bearing: 0° gives +Z and 90° gives +X.
    /// </summary>
    private static Vector3 Normal(float yaw)
    {
        return Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
    }

    /// <summary>
    /// At yaw 0 this is +X, so `along` grows to the right when looking outward.
    /// </summary>
    private static Vector3 Tangent(float yaw)
    {
        return Quaternion.Euler(0f, yaw, 0f) * Vector3.right;
    }

    /// <summary>A point on a side's wall line.  `along` is metres across it
    /// (0 at its centre), `out` metres past the wall face (negative = inside).</summary>
    private Vector3 OnSide(int side, float along, float @out, float up)
    {
        float bearing = side * 45f;
        return Normal(bearing) * (Apothem + @out) + Tangent(bearing) * along + Vector3.up * up;
    }

    private void Add(string prefab, Vector3 position, float yaw, string role = null)
    {
        Pieces.Add(new Placement(prefab, position, yaw, role));
    }

    /// <summary>
    /// Centre height of a 2 m row: row 0 sits at 1 m and row 2 at 5 m.
    /// </summary>
    private static float RowHeight(int row)
    {
        return 1f + 2f * row;
    }

    // --- walls ---------------------------------------------------------------

    private void AddSide(int side)
    {
        float bearing = side * 45f;

        // 4x2 wall pieces along the side.  The two middle segments are left
        // open on pen sides as the pen's mouth, and open for the lowest two
        // rows on the armory side, where the gate goes.
        int penA = Segments / 2 - 1;
        // With 6 segments these are segments 2 and 3, centred 2 m either side of the middle, so
        // the opening runs 8 m from -4 to 4. Every wall piece sits 0.5 m out, so Apothem marks the
        // inner face.
        int penB = Segments / 2;
        for (int d = 0; d < Segments; ++d)
        {
            float along = -SideLength / 2f + 2f + 4f * d;
            bool pen = d == penA || d == penB;
            for (int row = 0; row < Rows; ++row)
            {
                if (pen && IsPenSide(side)) { continue; }
                if (pen && side == 0 && row < 2) { continue; }
                Add(Wall, OnSide(side, along, 0.5f, RowHeight(row)), bearing);
            }
        }

        if (side == 0) { AddArmoryGate(); }
        if (IsPenSide(side)) { AddPen(side); }
    }

    private void AddCorner(int side)
    {
        // Pillars stand halfway between side bearings, one per row, pushed 0.5 m beyond the corner
        // radius.
        float bearing = side * 45f + 22.5f;
        for (int row = 0; row < Rows; ++row)
        {
            Add(Pillar, Normal(bearing) * (CornerRadius + 0.5f) + Vector3.up * RowHeight(row), bearing);
        }
    }

    private void AddArmoryGate()
    {
        // stone blocks narrow the opening down to the gate, with a lintel on top
        for (int row = 0; row < 4; ++row)
        {
            float up = 0.5f + row;
            foreach (float at in new[] { -1f, 1f })
            {
                Add(Block2, OnSide(0, at * 3f, 0.5f, up), 0f);
                Add(Block1, OnSide(0, at * 1.5f, 0.5f, up), 0f);
            }
            if (row == 3) { Add(Block2, OnSide(0, 0f, 0.5f, up), 0f); }
        }

        // the iron gate
        Add(Gate, OnSide(0, 0f, 0.5f, 1f), 0f);

        // rune stone and bell just inside the ring, either side of the gate
        Add(ArenaLayout.RuneStone, OnSide(0, -6.5f, -1.3f, 0f), 180f, RoleRuneStone);
        Add(ReadyBell, OnSide(0, 6.5f, -1f, 0f), 180f, RoleBell);
    }

    private void AddPen(int side)
    {
        float bearing = side * 45f;

        for (int row = 0; row < Rows; ++row)
        {
            float up = RowHeight(row);
            // side walls at the pen's flanks, end wall across it, pillars at its far corners
            foreach (float at in new[] { -1f, 1f })
            {
                // Flank walls are turned 90° and centred 3 and 7 m out, 4.5 m either side of the
                // middle. The end wall runs across the pen 9.5 m out.
                Add(Wall, OnSide(side, at * 4.5f, 3f, up), bearing + 90f);
                Add(Wall, OnSide(side, at * 4.5f, 7f, up), bearing + 90f);
                Add(Wall, OnSide(side, at * 2f, 9.5f, up), bearing);
                Add(Pillar, OnSide(side, at * 4.5f, 9.5f, up), bearing);
            }
        }

        // one spawn in the middle of the pen, and the point in the ring in front of its mouth
        SpawnPoints.Add(OnSide(side, 0f, 5f, 0f));
        PenMouths.Add(OnSide(side, 0f, -4f, 0f));
    }

    // --- armory ---------------------------------------------------------------

    /// <summary>A walled room behind the gate, holding the centre table,
    /// the gear stations, the crafting stations and the breakroom.</summary>
    private void AddArmory()
    {
        // side walls, back wall and corner pillars, Rows high
        for (int row = 0; row < Rows; ++row)
        {
            float up = RowHeight(row);
            foreach (float at in new[] { -1f, 1f })
            {
                foreach (float depth in new[] { 3f, 7f, 11f })
                {
                    // Side walls are turned 90° and centred 3, 7 and 11 m out, together spanning 1
                    // to 13 m deep. The back wall at 13.5 m uses two segments per side, at ±2 and
                    // ±6, covering -8 to 8.
                    Add(Wall, OnSide(0, at * 8.5f, depth, up), 90f);
                }
                Add(Wall, OnSide(0, at * 2f, 13.5f, up), 0f);
                Add(Wall, OnSide(0, at * 6f, 13.5f, up), 0f);
                Add(Pillar, OnSide(0, at * 8.5f, 13.5f, up), 0f);
            }
        }

        // The table stands 7 m past the wall face, the entry point 3 m in, and GateFront 3 m back
        // in the ring.
        ArmoryCenter = OnSide(0, 0f, 7f, 0f);
        ArmoryEntry = OnSide(0, 0f, 3f, 0f);
        GateFront = OnSide(0, 0f, -3f, 0f);

        // RoleTable marks the one piece the builder writes the site data onto.
        Add(Table, ArmoryCenter, 0f, RoleTable);

        // torches in the room's corners
        foreach (float at in new[] { -1f, 1f })
        {
            Add(Torch, OnSide(0, at * 7.3f, 1.8f, 0.65f), 0f);
            Add(Torch, OnSide(0, at * 7.3f, 12.2f, 0.65f), 0f);
        }

        for (int station = 0; station < Stations; ++station) { AddStation(station); }

        // crafting stations, the berry barrel, the chest and the portal
        Add(Workbench, OnSide(0, -5.3f, 1.7f, 0f), 0f);
        Add(Forge, OnSide(0, -2.6f, 1.6f, 0f), 0f);
        Add(BlackForge, OnSide(0, 5f, 1.6f, 0f), 0f);
        Add(Barrel, OnSide(0, 2.2f, 1.6f, 0f), 0f, RoleBerries);
        Add(MageTable, OnSide(0, -6.5f, 7f, 0f), 90f);
        // Tagged as the chest role whichever prefab the builder ends up placing.
        Add(Wardrobe, OnSide(0, 7.45f, 7f, 0f), -90f, RoleChest);
        Add(Portal, OnSide(0, 0f, 9.5f, 0f), 0f, RolePortal);

        AddBreakroom();
    }

    /// <summary>Pelts on the floor and a furnished place to rest.</summary>
    private void AddBreakroom()
    {
        Add(LoxRug, OnSide(0, 0f, 3.9f, 0.03f), 0f);
        Add(WolfRug, OnSide(0, -4.6f, 7f, 0.03f), 90f);
        Add(Chair, OnSide(0, -4.4f, 7f, 0f), 90f);
        Add(Throne, OnSide(0, 4.6f, 7f, 0f), -90f);
        Add(Bench, OnSide(0, 0f, 5.2f, 0f), 0f);
        Add(Banner, OnSide(0, -7.9f, 9.6f, 4.5f), 90f);
        Add(Banner2, OnSide(0, 7.9f, 9.6f, 4.5f), -90f);
        Add(Maypole, OnSide(0, 4.6f, 9.9f, 0f), 0f);
        Add(JackOTurnip, OnSide(0, -4.4f, 8.3f, 0f), 90f);
    }

    /// <summary>An armor stand with an item stand either side.  The first four
    /// stand along the back wall, the rest along the side walls.</summary>
    private void AddStation(int station)
    {
        // Stations 0 to 3 stand 13 m out at -6, -2, 2 and 6 m across, facing -Z toward the gate.
        // Stations 4 and 5 go on the left wall and 6 and 7 on the right; even ones stand 3.8 m
        // deep and odd ones 10.2 m. They face inward, so station 5 is at x = -8, depth 10.2,
        // facing +X.
        Vector3 spot, facing;
        if (station < 4)
        {
            spot = OnSide(0, -6f + 4f * station, 13f, 0f);
            facing = -Vector3.forward;
        }
        else
        {
            float flank = station < 6 ? -1f : 1f;
            float depth = (station & 1) == 0 ? 3.8f : 10.2f;
            spot = OnSide(0, flank * 8f, depth, 0f);
            facing = new Vector3(-flank, 0f, 0f);
        }
        // For a stand facing -Z, up × facing is -X, so the two item stands sit 1.1 m to either
        // side, 1.5 m up.
        Vector3 across = Vector3.Cross(Vector3.up, facing);
        // LookRotation turns the facing into a yaw, for example -Z into 180°.
        float yaw = Quaternion.LookRotation(facing).eulerAngles.y;

        // The armor stand is set 0.6 m in front of the spot, and the station front 1.8 m out,
        // where a player would stand.
        Add(ArmorStand, spot + facing * 0.6f, yaw, $"{RoleArmorStand}:{station}");
        StationFronts.Add(spot + facing * 1.8f);
        Add(ItemStand, spot + across * -1.1f + Vector3.up * 1.5f, yaw, $"{RoleItemStand}:{station}:0");
        Add(ItemStand, spot + across * 1.1f + Vector3.up * 1.5f, yaw, $"{RoleItemStand}:{station}:1");
    }

    // --- cover ------------------------------------------------------------------

    /// <summary>Columns on the diagonals, short walls on the straights and a
    /// brazier in each corner of the ring.</summary>
    private void AddCover()
    {
        // For an apothem of 28.97, the columns stand about 11.0 m out on the four diagonals. Wall
        // pairs stand about 15.9 m out on the four straight sides, one row high and 8 m wide.
        float columnRing = Apothem * 0.38f;
        float wallRing = Apothem * 0.55f;
        for (int i = 0; i < 4; ++i)
        {
            float diagonal = 45f + 90f * i;
            Add(Column, Normal(diagonal) * columnRing + Vector3.up * 4f, diagonal);
            float straight = 90f * i;
            foreach (float at in new[] { -1f, 1f })
            {
                Add(Wall, Normal(straight) * wallRing + Tangent(straight) * (at * 2f) + Vector3.up, straight);
            }
        }

        for (int corner = 0; corner < 8; ++corner)
        {
            float bearing = corner * 45f + 22.5f;
            // Braziers stand 1.5 m inside each corner of the ring.
            Add(Brazier, Normal(bearing) * (CornerRadius - 1.5f) + Vector3.up * 0.95f, bearing);
        }
    }
}
