/* Stand-in for the game's ground: ZoneSystem (zones, heights, water, global keys), Heightmap (a flat
   ground whose heights terrain operations change), TerrainOp and TerrainComp (levelling, raising,
   smoothing and paving), TerrainModifier's paint types, Location (no-build areas) and SpawnSystem
   (wild spawns) (not the game's code; written from the mod's calls). */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The game's global keys the mod reads.</summary>
public enum GlobalKeys
{
    activeBosses,
}

/// <summary>The world's zones, its ground and water, and its global keys.</summary>
public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    /// <summary>A zone's side, in metres.</summary>
    public const float ZoneSize = 64f;

    /// <summary>How many zones around the reference point stay loaded.</summary>
    public const int ActiveArea = 2;

    /// <summary>The sea's height; the stand-in ground lies above it.</summary>
    public float m_waterLevel = 30f;

    /// <summary>The flat ground's height before any terrain operation.</summary>
    public float m_groundHeight = 32f;

    private readonly Dictionary<string, string> m_globalKeys = new Dictionary<string, string>();
    private Heightmap m_ground;

    private void Awake()
    {
        instance = this;
        // The ground: one heightmap over the whole world, on the terrain layer, whose collider asks
        // the heightmap for its height.
        GameObject ground = new GameObject("Terrain");
        ground.layer = LayerMask.NameToLayer("terrain");
        m_ground = ground.AddComponent<Heightmap>();
        m_ground.m_baseHeight = m_groundHeight;
        ground.AddComponent<TerrainCollider>().HeightAt = (x, z) => m_ground.GetHeight(x, z);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The zone a point lies in.</summary>
    public static Vector2Int GetZone(Vector3 point) =>
        new Vector2Int(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));

    public static bool InActiveArea(Vector2Int zone, Vector2Int refCenterZone) =>
        Mathf.Abs(zone.x - refCenterZone.x) <= ActiveArea && Mathf.Abs(zone.y - refCenterZone.y) <= ActiveArea;

    /// <summary>Whether the point's zone is loaded: within the active area around this machine's
    /// reference point, and on the ground.</summary>
    public bool IsZoneLoaded(Vector3 point) =>
        Heightmap.FindHeightmap(point) && InActiveArea(GetZone(point), GetZone(ZNet.instance ? ZNet.instance.GetReferencePosition() : point));

    /// <summary>The terrain's height at the point, or 0 off the world.</summary>
    public float GetGroundHeight(Vector3 p) => Heightmap.GetHeight(p, out float height) ? height : 0f;

    /// <summary>The first solid surface (ground or built) below the point.</summary>
    public bool FindFloor(Vector3 p, out float height)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        bool found = Physics.Raycast(p + Vector3.up * 0.01f, Vector3.down, out RaycastHit hit, 1000f, mask, QueryTriggerInteraction.Ignore);
        height = found ? hit.point.y : 0f;
        return found;
    }

    public void SetGlobalKey(string name) => m_globalKeys[name.ToLowerInvariant()] = "";
    public bool GetGlobalKey(string name) => m_globalKeys.ContainsKey(name.ToLowerInvariant());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());

    /// <summary>Sets a key to a number.</summary>
    public void SetGlobalKey(GlobalKeys key, float value) =>
        m_globalKeys[key.ToString().ToLowerInvariant()] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Whether the key is set, and its number (0 when it has none).</summary>
    public bool GetGlobalKey(GlobalKeys key, out float value)
    {
        value = 0f;
        if (!m_globalKeys.TryGetValue(key.ToString().ToLowerInvariant(), out string text)) return false;
        float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
        return true;
    }

    public void RemoveGlobalKey(GlobalKeys key) => RemoveGlobalKey(key.ToString());
}

/// <summary>The ground's heights: flat at a base height, with a vertex every metre that terrain
/// operations move.</summary>
public partial class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public float m_baseHeight = 32f;

    /// <summary>The square's side, in metres, centred on the object.</summary>
    public float m_width = 8192f;

    [NonSerialized] private readonly Dictionary<(int, int), float> m_heights = new Dictionary<(int, int), float>();
    [NonSerialized] private TerrainComp m_compiler;

    private void Awake() => s_heightmaps.Add(this);

    private void OnDestroy() => s_heightmaps.Remove(this);

    /// <summary>The heightmap under the point, or null off the world.</summary>
    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Find(h => h.IsPointInside(point));

    /// <summary>Adds every heightmap the circle touches.</summary>
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap h in s_heightmaps)
        {
            if (h.IsPointInside(point, radius)) heightmaps.Add(h);
        }
    }

    /// <summary>The ground's height at the point; false off the world.</summary>
    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap h = FindHeightmap(worldPos);
        height = h ? h.GetHeight(worldPos.x, worldPos.z) : 0f;
        return h;
    }

    /// <summary>Whether the point, or a circle around it, reaches into this heightmap.</summary>
    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width / 2f + radius;
        Vector3 c = transform.position;
        return Mathf.Abs(point.x - c.x) <= half && Mathf.Abs(point.z - c.z) <= half;
    }

    /// <summary>The height between the four vertices around (x, z).</summary>
    public float GetHeight(float x, float z)
    {
        int x0 = Mathf.FloorToInt(x), z0 = Mathf.FloorToInt(z);
        float fx = x - x0, fz = z - z0;
        float near = Mathf.Lerp(GetVertexHeight(x0, z0), GetVertexHeight(x0 + 1, z0), fx);
        float far = Mathf.Lerp(GetVertexHeight(x0, z0 + 1), GetVertexHeight(x0 + 1, z0 + 1), fx);
        return Mathf.Lerp(near, far, fz);
    }

    public float GetVertexHeight(int x, int z) => m_heights.TryGetValue((x, z), out float h) ? h : m_baseHeight;

    public void SetVertexHeight(int x, int z, float height) => m_heights[(x, z)] = height;

    /// <summary>This ground's terrain modifications, made the first time they are asked for.</summary>
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (m_compiler) return m_compiler;
        GameObject go = new GameObject("_TerrainCompiler");
        go.transform.position = transform.position;
        go.AddComponent<ZNetView>();
        m_compiler = go.AddComponent<TerrainComp>();
        m_compiler.m_hmap = this;
        return m_compiler;
    }
}

/// <summary>The game's terrain modifier; here only its paint types.</summary>
public partial class TerrainModifier : MonoBehaviour
{
    public enum PaintType
    {
        Dirt,
        Cultivate,
        Paved,
        Reset,
    }
}

/// <summary>A terrain operation's settings.</summary>
public partial class TerrainOp : MonoBehaviour
{
    /// <summary>What an operation does, and over what radius.</summary>
    [Serializable]
    public partial class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public float m_levelOffset;
        public bool m_square;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public bool m_paintCleared;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
        public float m_paintStrength = 1f;
        public float m_paintExp = 1f;
        public bool m_paintHeightCheck;
        public bool m_halfOffset;
    }
}

/// <summary>A heightmap's networked terrain modifications.</summary>
public partial class TerrainComp : MonoBehaviour
{
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Heightmap m_hmap;

    /// <summary>The paint on each vertex, and how strongly it covers it.</summary>
    [NonSerialized] public readonly Dictionary<(int, int), (TerrainModifier.PaintType type, float amount)> m_paint =
        new Dictionary<(int, int), (TerrainModifier.PaintType, float)>();

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public bool IsOwner() => m_nview && m_nview.IsOwner();

    /// <summary>Runs the operation centred on pos plus offset: levels to the centre's height, raises,
    /// smooths, then paints.</summary>
    public void DoOperation(Vector3 pos, Vector3 offset, TerrainOp.Settings modifier)
    {
        Vector3 c = pos + offset + (modifier.m_halfOffset ? new Vector3(0.5f, 0f, 0.5f) : Vector3.zero);
        if (modifier.m_level)
            Each(c, modifier.m_levelRadius, modifier.m_square, (x, z, d) => m_hmap.SetVertexHeight(x, z, c.y + modifier.m_levelOffset));
        if (modifier.m_raise)
            Each(c, modifier.m_raiseRadius, modifier.m_square, (x, z, d) => m_hmap.SetVertexHeight(x, z, m_hmap.GetVertexHeight(x, z) + modifier.m_raiseDelta));
        if (modifier.m_smooth)
        {
            // Each vertex takes its neighbourhood's mean, read from the heights before smoothing.
            var mean = new Dictionary<(int, int), float>();
            Each(c, modifier.m_smoothRadius, modifier.m_square, (x, z, d) =>
            {
                float sum = 0f;
                for (int i = -1; i <= 1; i++)
                    for (int j = -1; j <= 1; j++) sum += m_hmap.GetVertexHeight(x + i, z + j);
                mean[(x, z)] = sum / 9f;
            });
            foreach (var pair in mean) m_hmap.SetVertexHeight(pair.Key.Item1, pair.Key.Item2, pair.Value);
        }
        if (modifier.m_paintCleared)
        {
            Each(c, modifier.m_paintRadius, modifier.m_square, (x, z, d) =>
            {
                if (modifier.m_paintHeightCheck && m_hmap.GetVertexHeight(x, z) > c.y) return;
                // Full strength in the middle, fading toward the edge as the exponent says.
                float amount = modifier.m_paintStrength * Mathf.Pow(Mathf.Clamp01(1f - d), modifier.m_paintExp);
                m_paint[(x, z)] = (modifier.m_paintType, amount);
            });
        }
    }

    /// <summary>The paint on the vertex nearest the point, if any.</summary>
    public bool GetPaint(Vector3 point, out TerrainModifier.PaintType type)
    {
        bool painted = m_paint.TryGetValue((Mathf.RoundToInt(point.x), Mathf.RoundToInt(point.z)), out var paint) && paint.amount > 0f;
        type = paint.type;
        return painted;
    }

    /// <summary>Calls act for every vertex within the circle (or square) with its distance as a
    /// fraction of the radius.</summary>
    private static void Each(Vector3 c, float radius, bool square, Action<int, int, float> act)
    {
        for (int x = Mathf.CeilToInt(c.x - radius); x <= Mathf.FloorToInt(c.x + radius); x++)
        {
            for (int z = Mathf.CeilToInt(c.z - radius); z <= Mathf.FloorToInt(c.z + radius); z++)
            {
                float dx = x - c.x, dz = z - c.z;
                float d = square ? Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) : Mathf.Sqrt(dx * dx + dz * dz);
                if (d <= radius) act(x, z, radius > 0f ? d / radius : 0f);
            }
        }
    }
}

/// <summary>A place in the world, such as the start; building near a no-build one is refused.</summary>
public partial class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();

    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    private void Awake() => s_allLocations.Add(this);

    private void OnDestroy() => s_allLocations.Remove(this);

    public static bool IsInsideNoBuildLocation(Vector3 point) =>
        s_allLocations.Exists(l => l.m_noBuild && Utils.DistanceXZ(l.transform.position, point) < l.m_exteriorRadius);
}

/// <summary>Spawns wild creatures now and then around the local player, each at a spawn point it
/// has checked.</summary>
public partial class SpawnSystem : MonoBehaviour
{
    /// <summary>One kind of wild creature.</summary>
    [Serializable]
    public partial class SpawnData
    {
        public GameObject m_prefab;
        public int m_maxSpawned = 1;
    }

    /// <summary>What may spawn; the stand-in world starts with nothing wild.</summary>
    public List<SpawnData> m_spawnList = new List<SpawnData>();
    public float m_spawnInterval = 30f;
    public float m_minDistance = 35f;
    public float m_maxDistance = 80f;

    private float m_timer;

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < m_spawnInterval || !Player.m_localPlayer) return;
        m_timer = 0f;
        Vector3 around = Player.m_localPlayer.transform.position;
        foreach (SpawnData spawn in m_spawnList)
        {
            if (!spawn.m_prefab || CountAlive(spawn.m_prefab.name, around) >= spawn.m_maxSpawned) continue;
            Vector2 dir = UnityEngine.Random.insideUnitCircle.normalized;
            float distance = UnityEngine.Random.Range(m_minDistance, m_maxDistance);
            Vector3 point = around + new Vector3(dir.x, 0f, dir.y) * distance;
            if (IsSpawnPointGood(ref point)) Instantiate(spawn.m_prefab, point, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        }
    }

    private int CountAlive(string prefab, Vector3 around)
    {
        int count = 0;
        foreach (ZNetView view in ZNetScene.instance.m_instances.Values)
        {
            if (view && Utils.GetPrefabName(view.gameObject) == prefab && Utils.DistanceXZ(view.transform.position, around) < m_maxDistance * 2f) count++;
        }
        return count;
    }

    /// <summary>A point on dry, loaded ground, lifted onto it; false where nothing may spawn.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool IsSpawnPointGood(ref Vector3 spawnPoint)
    {
        if (!ZoneSystem.instance || !Heightmap.GetHeight(spawnPoint, out float height) || height < ZoneSystem.instance.m_waterLevel) return false;
        spawnPoint.y = height;
        return true;
    }
}
