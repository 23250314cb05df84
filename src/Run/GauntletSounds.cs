/*
 * Plays the arena's sounds and chooses its music on each client. Broadcast sends a sound id and a
 * position through a routed call. Receivers accept it only from the host, and Play then spawns a
 * game effect prefab or plays a horn clip synthesised in code, but only for a local player within
 * Reach of the point. The horn clips and the mixer group are built on first use and cached in
 * static fields. Separately, a Harmony postfix on MusicMan.GetEnvironmentMusic swaps in a biome or
 * boss theme while the local player is near the arena centre given by the latest HudState.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ValhallaGauntlet.Ui;
using UnityEngine;
using UnityEngine.Audio;

namespace ValhallaGauntlet.Run
{
    internal static class GauntletSounds
    {
        public const string SoundRpc = "ValhallaGauntlet_Sound";

        // Beyond this a player hears none of the run's sounds.
        private const float Reach = 150f;

        // Valheim's own music names, by tier: the biome themes and the boss themes.
        private static readonly string[] BiomeMusic =
        {
            "meadows", "blackforest", "swamp", "mountain", "plains", "mistlands", "ashlands", "deepnorth",
        };
        /// <summary>
        /// Indexed by the same tier as BiomeMusic; ArenaMusic also caps the index at this array's
        /// last entry.
        /// </summary>
        private static readonly string[] BossMusic =
        {
            "boss_eikthyr", "boss_gdking", "boss_bonemass", "boss_moder",
            "boss_goblinking", "boss_queen", "boss_fader", "boss_frozenking",
        };

        // A missing prefab warns only once.
        private static readonly HashSet<string> warned = new HashSet<string>();

        private const string BellSfx = "sfx_fader_bell";
        private const string CoinsSfx = "sfx_coins_pile_placed";
        private const string VanishVfx = "vfx_odin_despawn";
        /// <summary>
        /// Measured horizontally from the arena centre, whereas Reach is a 3D distance from the
        /// sound's point.
        /// </summary>
        private const float MusicReach = 90f;
        // The horn and the fanfare are synthesised once and kept.
        private static AudioClip warHorn;
        private static AudioClip victory;
        /// <summary>
        /// SfxGroup finds this on the bell prefab and keeps it once found.
        /// </summary>
        private static AudioMixerGroup sfxGroup;
        private const int Rate = 44100;

        public static void Broadcast(GauntletSound sound, Vector3 at)
        {
            // With no router the sound plays here only.
            if (ZRoutedRpc.instance == null)
            {
                Play(sound, at);
                return;
            }
            // Target 0 addresses every peer instead of a single uid; each receiver still runs its
            // own distance check in Play.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, SoundRpc, (int)sound, at);
        }

        public static void RegisterRpc()
        {
            ZRoutedRpc.instance.Register<int, Vector3>(SoundRpc, (long sender, int sound, Vector3 at) =>
            {
                // Sounds from any other sender are ignored.
                if (RunSnapshot.FromHost(sender))
                {
                    Play((GauntletSound)sound, at);
                }
            });
        }

        public static void Play(GauntletSound sound, Vector3 at)
        {
            Player player = Player.m_localPlayer;
            // With no local player, as on a dedicated server, or with the player more than Reach
            // metres away, nothing is created.
            if (!player || Vector3.Distance(player.transform.position, at) > Reach)
            {
                return;
            }

            switch (sound)
            {
                case GauntletSound.Bell:
                    Effect(BellSfx, at);
                    break;
                case GauntletSound.Coins:
                    Effect(CoinsSfx, at);
                    break;
                case GauntletSound.Vanish:
                    Effect(VanishVfx, at);
                    break;
                case GauntletSound.WarHorn:
                    // The clip is synthesised on the first call that needs it, and never while
                    // Horns is off.
                    if (GauntletConfig.Horns.Value)
                    {
                        PlayClip(warHorn ?? (warHorn = WarHornClip()), at);
                    }
                    break;
                case GauntletSound.Victory:
                    if (GauntletConfig.Horns.Value)
                    {
                        PlayClip(victory ?? (victory = VictoryClip()), at);
                    }
                    break;
            }
        }

        public static void Effect(string prefabName, Vector3 at)
        {
            // Without a ZNetScene the prefab counts as missing and takes the same warning path.
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (!prefab)
            {
                if (warned.Add(prefabName))
                {
                    Jotunn.Logger.LogWarning("No '" + prefabName + "' in the game; that sound is skipped.");
                }
                return;
            }
            EffectList effect = new EffectList
            {
                m_effectPrefabs = new[]
                {
                    new EffectList.EffectData { m_prefab = prefab, m_enabled = true, m_variant = -1 },
                },
            };
            effect.Create(at, Quaternion.identity);
        }

        private static void PlayClip(AudioClip clip, Vector3 at)
        {
            // Each play gets its own object at the sound's position, destroyed half a second after
            // the clip ends, so overlapping horns do not cut each other off.
            GameObject gameObject = new GameObject("ValhallaGauntletHorn") { transform = { position = at } };
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = Mathf.Clamp01(GauntletConfig.HornVolume.Value);
            // The source is only partly positioned, and its distance fade runs linearly from 40 m
            // out to Reach.
            source.spatialBlend = 0.35f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 40f;
            source.maxDistance = Reach;
            source.dopplerLevel = 0f;
            // Lower numbers win when Unity runs short of voices, and 32 ranks above the default of
            // 128.
            source.priority = 32;
            AudioMixerGroup group = SfxGroup();
            if (group)
            {
                source.outputAudioMixerGroup = group;
            }
            source.Play();
            UnityEngine.Object.Destroy(gameObject, clip.length + 0.5f);
        }

        /// <summary>
        /// The mixer group of the bell effect's sound (null if it cannot be found).
        /// </summary>
        private static AudioMixerGroup SfxGroup()
        {
            // Unity's overloaded test treats a missing group as false, so a failed lookup is tried
            // again on the next call instead of being cached.
            if (sfxGroup)
            {
                return sfxGroup;
            }
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(BellSfx) : null;
            AudioSource probe = prefab ? prefab.GetComponentInChildren<AudioSource>(true) : null;
            sfxGroup = probe ? probe.outputAudioMixerGroup : null;
            return sfxGroup;
        }

        /// <summary>
        /// Notes are (frequency in Hz, onset in s, length in s). The second note starts 0.1 s
        /// before the first ends and finishes at 3.35 s, inside the 3.4 s clip.
        /// </summary>
        private static AudioClip WarHornClip()
        {
            return Horn(
                "ValhallaGauntlet_WarHorn",
                seconds: 3.4f,
                // Rising: a short low F, then a long B-flat.
                (87.31f, 0f, 0.95f), (116.54f, 0.85f, 2.5f));
        }

        /// <summary>
        /// A short fanfare: C, G, then a long high C.
        /// </summary>
        private static AudioClip VictoryClip()
        {
            // Each note overlaps the next by 0.04 s, and the last ends at 2.7 s, leaving 0.2 s of
            // tail in the 2.9 s clip.
            return Horn(
                "ValhallaGauntlet_Victory",
                seconds: 2.9f,
                (130.81f, 0f, 0.34f), (196f, 0.3f, 0.34f), (261.63f, 0.6f, 2.1f));
        }

        /// <summary>
        /// A brass voice: fourteen harmonics whose tilt opens with loudness, an attack
        /// whose pitch starts a little low, a 5.1 Hz vibrato that ripens with the note,
        /// and a breath of noise at the onset. Several notes may share it; each has its
        /// own pitch, onset and length.
        /// </summary>
        private static AudioClip Horn(string name, float seconds, params (float freq, float at, float length)[] notes)
        {
            // For the war horn, 3.4 s at 44100 Hz gives 149940 mono samples.
            int length = Mathf.CeilToInt(seconds * Rate);
            float[] data = new float[length];
            // The fixed seed makes the breath noise, and so each clip, identical on every build.
            System.Random rng = new System.Random(7);
            foreach ((float freq, float at, float noteSeconds) in notes)
            {
                int start = Mathf.FloorToInt(at * Rate);
                // A note running past the clip's end is cut at the last sample.
                int span = Mathf.Min(length - start, Mathf.CeilToInt(noteSeconds * Rate));
                // Short notes get proportionally shorter edges: a 0.34 s note has a 0.119 s attack
                // and a 0.153 s release, while a 2.5 s note reaches the caps of 0.18 s and 0.70 s.
                float attack = Mathf.Min(0.18f, noteSeconds * 0.35f);
                float release = Mathf.Min(0.70f, noteSeconds * 0.45f);
                double phase = 0.0;
                float breath = 0f;
                for (int i = 0; i < span; i++)
                {
                    float t = i / (float)Rate;
                    float envelope = t < attack
                        ? Smooth(t / attack)
                        : t > noteSeconds - release ? Smooth((noteSeconds - t) / release) : 1f;
                    envelope *= 1f + 0.06f * Mathf.Sin(t * 2.3f);
                    // Pitch vibrato of ±0.5 %, absent for the first 0.5 s and at full depth from
                    // 1.1 s.
                    float drift = 0.005f * Smooth(Mathf.Clamp01((t - 0.5f) / 0.6f)) * Mathf.Sin(2f * Mathf.PI * 5.1f * t);
                    // Pitch starts 5 % low and rises with a 70 ms time constant, so by 0.2 s it is
                    // within 0.3 % of the note.
                    float glide = freq * (1f - 0.05f * Mathf.Exp(-t / 0.07f)) * (1f + drift);
                    // Phase accumulates in double from the changing frequency, so pitch bends stay
                    // continuous.
                    phase += 2.0 * Math.PI * glide / Rate;
                    // Harmonic h is weighted tilt^(h-1)/h. At full envelope the tilt is 0.9 and
                    // the upper harmonics stay strong; at the quiet edges a tilt of 0.3 leaves
                    // mostly the fundamental.
                    float tilt = 0.30f + 0.60f * envelope;
                    float tone = 0f;
                    float weight = 1f;
                    for (int harmonic = 1; harmonic <= 14; harmonic++)
                    {
                        tone += weight / harmonic * (float)Math.Sin(harmonic * phase + 0.4 * harmonic);
                        weight *= tilt;
                    }
                    // Low-passed white noise, fading with a 0.12 s time constant, so it is heard
                    // mainly at the onset.
                    breath = 0.92f * breath + 0.08f * (float)(rng.NextDouble() * 2.0 - 1.0);
                    tone += breath * 1.5f * Mathf.Exp(-t / 0.12f);
                    data[start + i] += tone * envelope;
                }
            }
            float peak = 0f;
            for (int i = 0; i < length; i++)
            {
                // Tanh soft-clips the summed notes, then the clip is scaled so its loudest sample
                // is 0.85; a silent buffer keeps a gain of 1.
                data[i] = (float)Math.Tanh(data[i] * 0.9f);
                peak = Mathf.Max(peak, Mathf.Abs(data[i]));
            }
            float gain = peak > 0f ? 0.85f / peak : 1f;
            for (int i = 0; i < length; i++)
            {
                data[i] *= gain;
            }
            AudioClip clip = AudioClip.Create(name, length, 1, Rate, false);
            // AudioClip.SetData(float[], int) is found and invoked by reflection through
            // AccessTools, writing from offset 0.
            AccessTools.Method(typeof(AudioClip), "SetData", new[] { typeof(float[]), typeof(int) }).Invoke(clip, new object[] { data, 0 });
            return clip;
        }

        /// <summary>
        /// Smoothstep on the clamped input: 0, 0.5 and 1 map to 0, 0.5 and 1, with zero slope at
        /// both ends.
        /// </summary>
        private static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Returns null, which leaves the game's choice alone, when arena music is off, no HUD
        /// state has arrived, there is no local player, or the player is over MusicReach metres
        /// from the centre.
        /// </summary>
        private static string ArenaMusic()
        {
            if (!GauntletConfig.ArenaMusic.Value)
            {
                return null;
            }
            HudState state = GauntletHud.Current;
            Player player = Player.m_localPlayer;
            if (state == null || !player || Utils.DistanceXZ(player.transform.position, state.Center) > MusicReach)
            {
                return null;
            }
            // A tier past the table, such as 10, clamps to the last entry, and a negative tier
            // uses the first.
            int tier = Mathf.Clamp(state.Tier, 0, BiomeMusic.Length - 1);
            bool fighting = state.Phase == RunPhase.Spawning || state.Phase == RunPhase.Fighting;
            // The boss theme plays only during Spawning and Fighting, so the biome theme returns
            // between a boss wave's fights.
            return state.Boss && fighting ? BossMusic[Mathf.Min(tier, BossMusic.Length - 1)] : BiomeMusic[tier];
        }

        /// <summary>
        /// Near the arena, the music follows the wave's tier: the biome's theme, or its
        /// boss's theme while a boss wave is spawning or fighting.
        /// </summary>
        [HarmonyPatch(typeof(MusicMan), "GetEnvironmentMusic")]
        private static class ArenaEnvironmentMusic
        {
            private static void Postfix(MusicMan __instance, ref MusicMan.NamedMusic __result)
            {
                string theme = ArenaMusic();
                if (theme == null)
                {
                    return;
                }
                // A name the music manager does not know leaves the result unchanged.
                MusicMan.NamedMusic found = __instance.FindMusic(theme);
                if (found != null)
                {
                    __result = found;
                }
            }
        }
    }
}
