/*
 * Builds a networked viking prefab that looks like the player but is driven by monster AI. It
 * waits for the vanilla prefabs, clones the Player prefab, and adds a Humanoid and a MonsterAI
 * filled by reflection from the Player and Goblin components. Player-only components are then
 * removed, and the result is registered with Jotunn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValhallaGauntlet.Bots
{
    /// <summary>
    /// A non-player viking for arena hunter groups.
    ///
    /// The prefab is a clone of the Player prefab with the player half swapped out:
    ///
    ///   handed from Player   its field values, onto a fresh Humanoid
    ///   copied from Goblin   its MonsterAI settings, then adjusted
    ///   dropped PlayerController, Talker, Player, Skills
    ///   set    m_faction to Players, health 100, and a GauntletBot component
    /// </summary>
    internal static class BotPrefab
    {
        public const string Name = "ValhallaGauntlet_BotViking";
        const string AiTemplate = "Goblin";

        const string Appearance = "Player";

        /// <summary>
        /// Looked up by type name through GetComponent(string); a name with no match on the clone
        /// is skipped.
        /// </summary>
        static readonly string[] PlayerOnly = {"PlayerController", "Talker", "Player", "Skills"};

        public static void Register()
        {
            // Create unsubscribes itself on its first run, so the prefab is built only once even
            // if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        static void Create()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Create;

            GameObject goblin = PrefabManager.Instance.GetPrefab(AiTemplate);
            var ai = goblin ? goblin.GetComponent<MonsterAI>() : null;
            // Without the Goblin's MonsterAI nothing is cloned or registered, so no bot prefab
            // exists for that session.
            if (!ai)
            {
                Jotunn.Logger.LogWarning("No '" + AiTemplate + "' to copy AI settings from; bots are off.");
                return;
            }

            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(Name, Appearance);
            var player = clone.GetComponent<Player>();

            // A fresh Humanoid carrying the Player's field values.
            var viking = clone.AddComponent<Humanoid>();
            // Player derives from Humanoid, so every field declared on Humanoid and its bases up
            // to MonoBehaviour can be read from the Player. This must happen before the Player
            // component is destroyed below.
            CopyFields(player, viking, typeof(MonoBehaviour));

            viking.m_name = "Viking";
            viking.m_faction = Character.Faction.Players;
            viking.m_group = "";
            viking.m_boss = false;
            viking.m_health = 100f;
            // Fresh empty arrays mean the Humanoid has no default or random gear. They also stop
            // it from sharing the array references copied from Player.
            viking.m_defaultItems = new GameObject[0];
            viking.m_randomWeapon = new GameObject[0];
            viking.m_randomArmor = new GameObject[0];
            viking.m_randomShield = new GameObject[0];

            var botAi = clone.AddComponent<MonsterAI>();
            // The Goblin's AI settings are copied first; the assignments below then override them.
            CopyFields(ai, botAi, typeof(MonoBehaviour));
            botAi.m_viewRange = 50f;
            botAi.m_alertRange = 50f;
            botAi.m_enableHuntPlayer = false;
            botAi.m_attackPlayerObjects = false;
            botAi.m_fleeIfLowHealth = 0f;
            botAi.m_fleeIfHurtWhenTargetCantBeReached = false;
            botAi.m_fleeIfNotAlerted = false;
            botAi.m_afraidOfFire = false;
            botAi.m_avoidFire = false;
            botAi.m_aggravatable = false;
            botAi.m_passiveAggresive = false;
            botAi.m_sleeping = false;
            botAi.m_randomMoveRange = 2f;
            // A new list and new effect lists, so the bot does not share or mutate the Goblin's
            // references copied above.
            botAi.m_consumeItems = new List<ItemDrop>();
            botAi.m_idleSound = new EffectList();
            botAi.m_alertedEffects = new EffectList();
            botAi.m_spawnMessage = "";
            botAi.m_deathMessage = "";

            // These are removed only after both CopyFields calls, because the first one reads from
            // the Player.
            foreach (string part in PlayerOnly)
            {
                var component = clone.GetComponent(part);
                if (component) UnityEngine.Object.DestroyImmediate(component);
            }

            var view = clone.GetComponent<ZNetView>();
            view.m_persistent = false;
            clone.tag = "Untagged";
            clone.AddComponent<GauntletBot>();

            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
            Jotunn.Logger.LogInfo("Bot viking ready: " + string.Join(", ",
                clone.GetComponents<Component>().Select(c => c.GetType().Name).ToArray()));
        }

        // Every field declared on `to`'s own type and its bases up to (not including)
        // `upTo`.
        static void CopyFields(Component from, Component to, Type upTo)
        {
            // Walks from the target's own type up through its base types. DeclaredOnly keeps each
            // field to one visit, at its declaring type. Values are copied shallowly, so
            // reference-type fields end up shared between source and target.
            for (Type type = to.GetType(); type != null && type != upTo; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    field.SetValue(to, field.GetValue(from));
            }
        }
    }
}
