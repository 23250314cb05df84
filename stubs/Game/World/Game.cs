/* Stand-in for the game's Game (the session of the local player: start, respawn, profile) and
   PlayerProfile, and the stand-in-only GameWorld, which starts and stops a world the way the game
   does (not the game's code; written from the mod's calls). */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Starts and stops a world on this machine (stand-in only).</summary>
public static partial class GameWorld
{
    /// <summary>Raised at every world start once the prefab tables are loaded and before the
    /// world's singletons exist.</summary>
    public static event Action PrefabsLoaded;

    /// <summary>The local player's name, as their profile gives it.</summary>
    public static string PlayerName = "Stranger";

    private static ZNetScene s_sceneTemplate;
    private static ObjectDB s_dbTemplate;

    /// <summary>Starts a world: prefab tables, the singletons in the game's order, Game.Start, then
    /// the local player on the ground at the spawn point.</summary>
    public static void Start()
    {
        if (Game.instance) Stop();
        if (!s_sceneTemplate)
        {
            // The tables are built once per process, asleep under the content root; each world
            // gets awake copies of them.
            s_sceneTemplate = GameContent.Holder("_ZNetScene").AddComponent<ZNetScene>();
            s_dbTemplate = GameContent.Holder("_ObjectDB").AddComponent<ObjectDB>();
            GameContent.AddWorld(s_sceneTemplate);
            GameContent.AddLiving(s_sceneTemplate, s_dbTemplate);
        }
        UnityEngine.Object.Instantiate(s_sceneTemplate.gameObject).name = "_ZNetScene";
        UnityEngine.Object.Instantiate(s_dbTemplate.gameObject).name = "_ObjectDB";
        PrefabsLoaded?.Invoke();

        // One session id names this machine in the network and owns its ZDOs; never 0.
        long session = new System.Random().NextInt64(1L, long.MaxValue);
        GameObject main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        new ZRoutedRpc(session);
        new ZDOMan(session);
        main.AddComponent<ZoneSystem>();
        main.AddComponent<EnvMan>();
        main.AddComponent<MusicMan>();
        GameObject gui = new GameObject("GUI", typeof(RectTransform));
        gui.AddComponent<Hud>();
        gui.AddComponent<MessageHud>();
        gui.AddComponent<Chat>();
        gui.AddComponent<Console>();
        gui.AddComponent<Menu>();
        new GameObject("Main Camera", typeof(Camera), typeof(GameCamera));
        main.AddComponent<SpawnSystem>();
        Game game = main.AddComponent<Game>();
        game.Start();
        game.SpawnPlayer(game.m_spawnPoint);
    }

    /// <summary>Forgets the local player's saved character, so the next world starts a new one.</summary>
    public static void NewProfile() => Game.s_profile = null;

    /// <summary>Ends the world: every object of the scene is destroyed; prefabs and console commands stay.</summary>
    public static void Stop()
    {
        // Logging out saves the living player into the profile, as the game saves on quitting.
        if (Game.instance) Game.instance.m_shuttingDown = true;
        if (Game.instance && Player.m_localPlayer && !Player.m_localPlayer.IsDead())
            Game.instance.GetPlayerProfile().SavePlayerData(Player.m_localPlayer);
        EngineLoop.UnloadScene();
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
    }
}

/// <summary>The local player's game session: spawning and respawning them.</summary>
public partial class Game : MonoBehaviour
{
    public static Game instance;

    /// <summary>The world's difficulty level items are made for.</summary>
    public static int m_worldLevel;

    /// <summary>Scales the damage the local player takes.</summary>
    public static float m_localDamgeTakenRate = 1f;

    /// <summary>Where the player spawns and respawns.</summary>
    public Vector3 m_spawnPoint;

    /// <summary>Seconds from death to respawn.</summary>
    public float m_respawnDelay = 10f;

    [NonSerialized] internal bool m_shuttingDown;
    internal static PlayerProfile s_profile;
    private bool m_requestRespawn;
    private bool m_waitingForRespawn;
    private float m_respawnWait;
    private Player m_respawnFor;

    private void Awake()
    {
        instance = this;
        if (s_profile == null || s_profile.GetName() != GameWorld.PlayerName) s_profile = new PlayerProfile(GameWorld.PlayerName);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Starts the session: the spawn point is the ground at the world's centre.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        m_shuttingDown = false;
        m_spawnPoint = new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 0f);
    }

    public PlayerProfile GetPlayerProfile() => s_profile;

    public bool IsShuttingDown() => m_shuttingDown;

    /// <summary>True from the respawn request being sent until the player is back.</summary>
    public bool WaitingForRespawn() => m_waitingForRespawn;

    /// <summary>Asks for a respawn after delay seconds.</summary>
    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        m_requestRespawn = true;
        m_respawnWait = delay;
        m_respawnFor = Player.m_localPlayer;
    }

    /// <summary>Sends the respawn request; the answer (a spawn) comes the next frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _RequestRespawn()
    {
        m_waitingForRespawn = true;
    }

    private void Update()
    {
        // A local player who has died is respawned once, after the delay; a request held back
        // (by a patch) is left to whoever held it.
        Player player = Player.m_localPlayer;
        if (player && player.IsDead() && m_respawnFor != player && !m_requestRespawn && !m_waitingForRespawn)
            RequestRespawn(m_respawnDelay, true);
        if (m_waitingForRespawn)
        {
            m_waitingForRespawn = false;
            SpawnPlayer(m_spawnPoint);
        }
        else if (m_requestRespawn && (m_respawnWait -= Time.deltaTime) <= 0f)
        {
            m_requestRespawn = false;
            _RequestRespawn();
        }
    }

    /// <summary>Replaces the local player with a new one from the "Player" prefab, standing on the
    /// ground at the point.</summary>
    public Player SpawnPlayer(Vector3 point)
    {
        Player old = Player.m_localPlayer;
        if (old)
        {
            ZNetView view = old.GetComponent<ZNetView>();
            if (view && view.IsValid()) ZNetScene.instance.Destroy(old.gameObject);
            else UnityEngine.Object.Destroy(old.gameObject);
        }
        GameObject prefab = ZNetScene.instance.GetPrefab("Player");
        if (!prefab)
        {
            System.Console.Out.WriteLine("[Error] No 'Player' prefab to spawn the local player from.");
            return null;
        }
        point.y = ZoneSystem.instance.GetGroundHeight(point);
        Player player = UnityEngine.Object.Instantiate(prefab, point, Quaternion.identity).GetComponent<Player>();
        player.SetLocalPlayer();
        player.OnSpawned();
        m_respawnFor = null;
        return player;
    }
}

/// <summary>The local player's profile: their name and saved character, which outlive death and
/// worlds (the game keeps it on disk; here it lasts the process).</summary>
public partial class PlayerProfile
{
    private readonly string m_playerName;
    private byte[] m_playerData;

    public PlayerProfile(string name) => m_playerName = name;

    public string GetName() => m_playerName;

    /// <summary>Keeps the player's saved data (gear, skills, custom data).</summary>
    public void SavePlayerData(Player player)
    {
        ZPackage pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    /// <summary>Gives a newly spawned player the data last saved, if any.</summary>
    public void LoadPlayerData(Player player)
    {
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }
}
