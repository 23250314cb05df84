/* Stand-in for the game's camera (GameCamera), weather (EnvMan, EnvSetup) and music (MusicMan)
   (not the game's code; written from the mod's calls). */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The camera: behind the local player's shoulder, with the audio listener at their head.</summary>
public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public Camera m_camera;

    /// <summary>What the camera may not pass through.</summary>
    public int m_blockCameraMask;

    /// <summary>How far behind the player's head the camera sits.</summary>
    public float m_distance = 4f;

    // The game spells this field so.
    public AudioListener m_listner;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        GameObject listener = new GameObject("Listner");
        listener.transform.SetParent(transform, false);
        m_listner = listener.AddComponent<AudioListener>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
        UpdateListner();
    }

    /// <summary>Puts the camera behind the player's head, looking the way they face, pulled in
    /// front of anything in between.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        Vector3 head = player.transform.position + Vector3.up * 1.8f;
        Vector3 back = -player.transform.forward;
        float distance = m_distance;
        if (Physics.SphereCast(head, 0.2f, back, out RaycastHit hit, m_distance, m_blockCameraMask, QueryTriggerInteraction.Ignore))
            distance = hit.distance;
        transform.SetPositionAndRotation(head + back * distance, player.transform.rotation);
    }

    /// <summary>Hears the world from the player's head, or from the camera without a player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateListner()
    {
        Player player = Player.m_localPlayer;
        m_listner.transform.position = player ? player.transform.position + Vector3.up * 1.8f : transform.position;
    }
}

/// <summary>One weather: its flags, colours, light, fog and wind.</summary>
[Serializable]
public partial class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_alwaysDark;
    public bool m_isWet;
    public bool m_isCold;
    public bool m_isColdAtNight;
    public bool m_isFreezing;
    public bool m_isFreezingAtNight;
    public Color m_ambColorDay, m_ambColorNight;
    public Color m_sunColorMorning, m_sunColorDay, m_sunColorEvening, m_sunColorNight;
    public Color m_fogColorMorning, m_fogColorDay, m_fogColorEvening, m_fogColorNight;
    public Color m_fogColorSunMorning, m_fogColorSunDay, m_fogColorSunEvening, m_fogColorSunNight;
    public float m_fogDensityMorning, m_fogDensityDay, m_fogDensityEvening, m_fogDensityNight;
    public float m_lightIntensityDay = 1.2f, m_lightIntensityNight;
    public float m_auroraIntensityMorning, m_auroraIntensityDay, m_auroraIntensityEvening, m_auroraIntensityNight;
    public float m_cloudOpacityMorning, m_cloudOpacityDay, m_cloudOpacityEvening, m_cloudOpacityNight;
    public float m_windMax = 0.5f;

    /// <summary>A copy to change without touching this one.</summary>
    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

/// <summary>The weather: the default one, or one forced; and the wind.</summary>
public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public List<EnvSetup> m_environments = new List<EnvSetup>();

    /// <summary>The weather forced on the world; empty for none.</summary>
    public string m_forceEnv = "";

    private bool m_debugWind;
    private float m_debugWindAngle;
    private float m_debugWindIntensity;

    private void Awake()
    {
        instance = this;
        m_environments = GameContent.Environments();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The weather with this name, or null.</summary>
    public EnvSetup GetEnv(string name) => m_environments.Find(e => e.m_name == name);

    /// <summary>Adds a weather the world may use.</summary>
    public void AppendEnvironment(EnvSetup env) => m_environments.Add(env);

    /// <summary>Forces a weather by name; empty lets the world's own come back.</summary>
    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";

    /// <summary>The forced weather if there is one by that name, else the default one.</summary>
    public EnvSetup GetCurrentEnvironment() =>
        (string.IsNullOrEmpty(m_forceEnv) ? null : GetEnv(m_forceEnv)) ?? m_environments.Find(e => e.m_default) ?? m_environments[0];

    public bool IsWet() => GetCurrentEnvironment().m_isWet;
    public bool IsCold() => GetCurrentEnvironment().m_isCold;
    public bool IsFreezing() => GetCurrentEnvironment().m_isFreezing;

    /// <summary>Overrides the wind: blowing toward angle degrees (0 north, 90 east) at intensity 0 to 1.</summary>
    public void SetDebugWind(float angle, float intensity)
    {
        m_debugWind = true;
        m_debugWindAngle = angle;
        m_debugWindIntensity = Mathf.Clamp01(intensity);
    }

    public void ResetDebugWind() => m_debugWind = false;

    /// <summary>Where the wind blows: the override's angle, else north.</summary>
    public Vector3 GetWindDir() => Quaternion.Euler(0f, m_debugWind ? m_debugWindAngle : 0f, 0f) * Vector3.forward;

    /// <summary>How hard it blows, 0 to 1: the override's, else the weather's.</summary>
    public float GetWindIntensity() => m_debugWind ? m_debugWindIntensity : GetCurrentEnvironment().m_windMax;
}

/// <summary>The music: what plays is the environment's music, chosen each frame.</summary>
public partial class MusicMan : MonoBehaviour
{
    /// <summary>A piece of music by name.</summary>
    [Serializable]
    public partial class NamedMusic
    {
        public string m_name = "";
    }

    public static MusicMan instance;

    public List<NamedMusic> m_music = new List<NamedMusic>();

    /// <summary>The stand-in world is all one biome, the meadows.</summary>
    public string m_biomeMusic = "meadows";

    /// <summary>What is playing now.</summary>
    [NonSerialized] public NamedMusic m_currentMusic;

    private void Awake()
    {
        instance = this;
        m_music = GameContent.Music();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update() => m_currentMusic = GetEnvironmentMusic();

    public NamedMusic FindMusic(string name) => m_music.Find(m => m.m_name == name);

    /// <summary>The music the place and weather call for.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public NamedMusic GetEnvironmentMusic() => FindMusic(m_biomeMusic);
}
