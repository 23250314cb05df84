/* Stand-in for Jotunn's PrefabManager: finds the game's prefabs, clones them into sleeping
 * templates, and registers the mod's prefabs with the game's prefab table in every world (not
 * Jotunn's code; written from the mod's calls). */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>The mod's way to the game's prefabs and into its prefab table.</summary>
    public partial class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised once, the first time the game's prefabs are loaded.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private readonly List<CustomPrefab> prefabs = new List<CustomPrefab>();
        private GameObject container;
        private bool vanillaAnnounced;

        // The first use of the manager (a plugin subscribing in its Awake) hooks it to the game's
        // prefab loading, which every world start raises.
        static PrefabManager()
        {
            GameWorld.PrefabsLoaded += Instance.OnPrefabsLoaded;
        }

        /// <summary>The prefab called name: one of the mod's, else the game's networked prefabs,
        /// else its items. Null when there is none.</summary>
        public GameObject GetPrefab(string name)
        {
            CustomPrefab custom = prefabs.Find(p => p.Prefab && p.Prefab.name == name);
            if (custom != null) return custom.Prefab;
            GameObject found = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!found && ObjectDB.instance) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }

        /// <summary>A copy of the prefab baseName named exactly name, kept under an inactive
        /// container so neither it nor anything added to it later wakes up. Null (with a warning)
        /// when baseName is unknown.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = GetPrefab(baseName);
            if (!original)
            {
                Logger.LogWarning($"Can't clone '{baseName}' as '{name}': no such prefab.");
                return null;
            }
            GameObject clone = UnityEngine.Object.Instantiate(original, Container);
            clone.name = name;
            // Active in itself, so objects made from it are awake; the container keeps this one asleep.
            clone.SetActive(true);
            return clone;
        }

        /// <summary>Registers the mod's prefab with the game's prefab table, by name and by name
        /// hash, now if a world is loaded and again in every world started later.</summary>
        public void AddPrefab(CustomPrefab customPrefab)
        {
            string name = customPrefab.Prefab.name;
            if (prefabs.Exists(p => p.Prefab && p.Prefab.name == name))
            {
                Logger.LogWarning($"A prefab named '{name}' was already added; this one is ignored.");
                return;
            }
            prefabs.Add(customPrefab);
            Register(customPrefab.Prefab);
        }

        /// <summary>The inactive holder of cloned templates, kept across world stops.</summary>
        private Transform Container
        {
            get
            {
                if (!container)
                {
                    container = new GameObject("PrefabContainer");
                    container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(container);
                }
                return container.transform;
            }
        }

        private void OnPrefabsLoaded()
        {
            if (!vanillaAnnounced)
            {
                vanillaAnnounced = true;
                // The invocation list is a snapshot, so handlers may unsubscribe while it runs;
                // each runs on its own so one that throws doesn't keep the others from theirs.
                foreach (Delegate handler in OnVanillaPrefabsAvailable?.GetInvocationList() ?? new Delegate[0])
                {
                    try
                    {
                        ((Action)handler)();
                    }
                    catch (Exception e)
                    {
                        Logger.LogError($"Exception in {handler.Method.DeclaringType?.Name}.{handler.Method.Name} (OnVanillaPrefabsAvailable): {e}");
                    }
                }
            }
            foreach (CustomPrefab custom in prefabs) Register(custom.Prefab);
        }

        /// <summary>Puts the prefab into the current world's prefab table, unless it is already
        /// there; the table indexes its list by name hash itself.</summary>
        private static void Register(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene && prefab && !scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        }
    }
}
