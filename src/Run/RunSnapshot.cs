/*
 * Puts a player's gear and skills aside when the host joins them to a run, and gives them back
 * when the run ends, on a later spawn or through a chat command. Join saves the inventory and
 * skills into one versioned base64 package in the player's custom data, then empties the inventory
 * and raises skills. Restore reads the package back and deletes the entry only on success. The
 * static ActiveRun, GearPutAside, skillLevel and restoreOnSpawn state is reset at Game.Start,
 * where the arena's routed RPCs are registered. The spawn, tombstone and drop patches read that
 * state, and the last two tag run loot with the run id.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace ValhallaGauntlet.Run
{
    // Joining a run can put the player's gear aside and lifts every skill to the run's level for
    // the length of the trip. The gear and every skill's level and accumulator are written aside
    // into character data while someone is gladiating, and written back however the run ends.
    // The format is versioned, and an entry that can't be read is not restored over what the
    // player has.
    internal static class RunSnapshot
    {
        /// <summary>
        /// Host-only calls: the handlers in GameStart drop them from any other sender through
        /// FromHost.
        /// </summary>
        public const string JoinRpc = "ValhallaGauntlet_Join";
        public const string LeaveRpc = "ValhallaGauntlet_Leave";
        /// <summary>
        /// The key in Player.m_customData; its presence alone is what HasPutAside tests.
        /// </summary>
        private const string DataKey = "ValhallaGauntlet.PutAside";
        /// <summary>
        /// Written first in every package; Restore refuses any other version and keeps the entry.
        /// </summary>
        private const int DataVersion = 1;

        // Tombstones and dropped loot carry the run they came from, so the host's sweep only
        // ever collects its own. ZDO ints survive logout, a restart and a peer change; that's
        // what the run id is written to for it.
        public static readonly int RunItemKey = "ValhallaGauntlet.RunItem".GetStableHashCode();

        // The run the local player was joined to: 0 when not in one.
        public static int ActiveRun { get; private set; }
        /// <summary>
        /// True only while in a run that took the gear, and the tombstone and drop tags depend on
        /// it.
        /// </summary>
        public static bool GearPutAside { get; private set; }
        /// <summary>
        /// The run's skill level, kept so that RaiseSkills can apply it again after a respawn.
        /// </summary>
        private static int skillLevel;
        /// <summary>
        /// Set when a leave arrives while the player is dead or absent, so the next spawn gives
        /// everything back.
        /// </summary>
        private static bool restoreOnSpawn;

        [HarmonyPatch(typeof(Game), "Start")]
        private static class GameStart
        {
            private static void Postfix()
            {
                // The state is static and would outlive a return to the menu, so it is cleared
                // whenever a game starts.
                ActiveRun = 0;
                GearPutAside = false;
                restoreOnSpawn = false;
                ZRoutedRpc.instance.Register<int, int, bool>(JoinRpc, delegate (long sender, int run, int level, bool putAside)
                {
                    if (FromHost(sender))
                    {
                        Join(run, level, putAside);
                    }
                });
                ZRoutedRpc.instance.Register<int>(LeaveRpc, delegate (long sender, int run)
                {
                    if (FromHost(sender))
                    {
                        Leave(run);
                    }
                });
                GauntletPlayers.RegisterRpc();
                GauntletChains.RegisterRpc();
                GauntletCurses.RegisterRpc();
                GauntletTraps.RegisterRpc();
                MonsterTraitEffects.RegisterRpc();
                GauntletScore.RegisterRpc();
                ValhallaGauntlet.Ui.GauntletHud.RegisterRpc();
                ValhallaGauntlet.Arena.ArenaProps.RegisterRpc();
                ValhallaGauntlet.Arena.ArenaPortal.RegisterRpc();
                GauntletSounds.RegisterRpc();
                ValhallaGauntlet.Ui.PerkPanel.RegisterRpc();
                PerkEffects.RegisterRpc();
                PerkFx.RegisterRpc();
                GauntletRun.RegisterPerkRpc();
                PerkEffects.Reset();
                FallenGallery.RegisterRpc();
            }
        }

        /// <summary>
        /// True when the message really came from the host: the server itself, or this game
        /// when it is the server. An ordinary gladiator's word is not good enough.
        /// </summary>
        internal static bool FromHost(long sender)
        {
            ZNet net = ZNet.instance;
            if (!net)
            {
                return false;
            }
            if (net.IsServer())
            {
                // On the server, the only accepted sender is this game's own routed id.
                return ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.m_id;
            }
            ZNetPeer server = net.GetServerPeer();
            // On a client, only the server peer's uid counts.
            return server != null && sender == server.m_uid;
        }

        public static void Join(int runId, int level, bool putAside)
        {
            Player me = Player.m_localPlayer;
            // A repeat join for the run already active does nothing, and run 0 means no run and is
            // never joined.
            if (!me || me.IsDead() || runId == 0 || ActiveRun == runId)
            {
                return;
            }
            // A join while already joined: put the first things back before saving, or they'd
            // be saved away as the arena's. An entry that can't be given back is kept, and the
            // player keeps what they carry, rather than have the new save overwrite it.
            if (HasPutAside(me) && !Restore(me))
            {
                return;
            }
            // If saving fails, nothing is removed or raised, so the player keeps their gear and
            // skills.
            if (!Save(me, runId, putAside))
            {
                return;
            }
            if (putAside)
            {
                // The inventory is emptied only after the save succeeded, so the saved copy is the
                // player's real inventory.
                me.UnequipAllItems();
                me.GetInventory().RemoveAll();
            }
            ActiveRun = runId;
            GearPutAside = putAside;
            skillLevel = level;
            restoreOnSpawn = false;
            // Skills are raised after the save, so the stored levels are those from before the run
            // and the raised levels are dropped on restore.
            RaiseSkills(me);
            string text = putAside ? "Your gear and skills are" : "Your skills are";
            string skills = level > 0 ? string.Format(" Every skill is {0} for the run.", level) : "";
            me.Message(MessageHud.MessageType.TopLeft, text + " put aside until the run ends." + skills);
            Jotunn.Logger.LogInfo(string.Format("Joined run {0}: gear put aside {1}, skills raised to {2}.",
                runId, putAside, level));
        }

        public static void Leave(int runId)
        {
            // A leave names its run: one for another run is ignored, 0 matches whatever run is
            // active, and any leave goes ahead when no run is active.
            if (ActiveRun != 0 && runId != 0 && runId != ActiveRun)
            {
                return;
            }
            FallenGallery.Clear();
            ActiveRun = 0;
            GearPutAside = false;
            Player me = Player.m_localPlayer;
            if (!me || me.IsDead())
            {
                // A dead or absent player can't be restored now, so OnSpawned does it at the next
                // spawn.
                restoreOnSpawn = true;
                return;
            }
            if (HasPutAside(me))
            {
                Restore(me);
            }
        }

        /// <summary>
        /// Gives back whatever a run put aside and hasn't given back yet: dying leaves it for the
        /// next spawn, logging out can strand it. Message for the chat.
        /// </summary>
        public static string RestoreCommand()
        {
            Player me = Player.m_localPlayer;
            if (!me)
            {
                return "Load a world first.";
            }
            if (ActiveRun != 0)
            {
                return "You're in a run. Your things come back when it ends (or type 'arena stop' if you're the host).";
            }
            if (!HasPutAside(me))
            {
                return "Nothing of yours is put aside.";
            }
            // A failed restore keeps the entry, so the command can be tried again.
            if (!Restore(me))
            {
                return "Couldn't give your things back. See BepInEx/LogOutput.log.";
            }
            return "Your gear and skills are back.";
        }

        private static bool HasPutAside(Player player)
        {
            return player.m_customData.ContainsKey(DataKey);
        }

        private static bool Save(Player player, int runId, bool withInventory)
        {
            try
            {
                // Layout: a version int, a run id int, the inventory flag, the inventory package
                // (empty when the flag is false) and the skills package; Restore reads them in the
                // same order.
                ZPackage package = new ZPackage();
                package.Write(DataVersion);
                package.Write(runId);
                // The flag rides in the header so an inventory-off entry can be restored even
                // if the container package is ever empty.
                package.Write(withInventory);
                ZPackage inventory = new ZPackage();
                if (withInventory)
                {
                    player.GetInventory().Save(inventory);
                }
                package.Write(inventory);
                ZPackage skills = new ZPackage();
                player.GetSkills().Save(skills);
                package.Write(skills);
                // Stored as base64 text, replacing any earlier entry under the key.
                player.m_customData[DataKey] = package.GetBase64();
                return true;
            }
            catch (System.Exception exception)
            {
                Jotunn.Logger.LogError(string.Format("Couldn't put your things aside, so they stay with you: {0}", exception));
                return false;
            }
        }

        private static bool Restore(Player player)
        {
            string data;
            if (!player.m_customData.TryGetValue(DataKey, out data))
            {
                return false;
            }
            try
            {
                ZPackage package = new ZPackage(data);
                int version = package.ReadInt();
                if (version != DataVersion)
                {
                    // Unknown: leave it where it is and say so, rather than overwrite someone's
                    // things with a format that can't be read.
                    throw new System.InvalidOperationException(string.Format("unknown data version {0}", version));
                }
                // The run id is read only for the log line.
                int runId = package.ReadInt();
                bool withInventory = package.ReadBool();
                ZPackage inventory = package.ReadPackage();
                ZPackage skills = package.ReadPackage();
                if (withInventory)
                {
                    // The current gear is unequipped before the saved inventory replaces it, and
                    // the saved items are then equipped again.
                    player.UnequipAllItems();
                    player.GetInventory().Load(inventory);
                    player.EquipInventoryItems();
                }
                player.GetSkills().Load(skills);
                // Removed only after both loads succeeded; an exception leaves the entry in place
                // for another try.
                player.m_customData.Remove(DataKey);
                player.Message(MessageHud.MessageType.TopLeft,
                    withInventory ? "Your own gear and skills are back." : "Your skills are back as they were.");
                Jotunn.Logger.LogInfo(string.Format("Gave back what run {0} put aside (inventory: {1}).", runId, withInventory));
                return true;
            }
            catch (System.Exception exception)
            {
                Jotunn.Logger.LogError(string.Format("Couldn't give back what a run put aside: {0}", exception));
                return false;
            }
        }

        // Every skill but None is lifted to the run's level; a skill already above it stays.
        private static void RaiseSkills(Player player)
        {
            // A level of 0 or less leaves skills as they are.
            if (skillLevel <= 0)
            {
                return;
            }
            Skills skills = player.GetSkills();
            foreach (Skills.SkillDef def in skills.m_skills)
            {
                if (def.m_skill == Skills.SkillType.None)
                {
                    continue;
                }
                Skills.Skill skill = skills.GetSkill(def.m_skill);
                // Skills are only lifted: a level of 50 turns a skill at 20 into 50 with its
                // progress reset, and leaves one at 70 alone.
                if (skill.m_level >= skillLevel)
                {
                    continue;
                }
                skill.m_level = skillLevel;
                skill.m_accumulator = 0f;
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class PlayerSpawned
        {
            private static void Postfix(Player __instance)
            {
                // The patch runs for every Player object, but only the local one holds this
                // client's put-aside data.
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }
                OnSpawned(__instance);
            }
        }

        private static void OnSpawned(Player player)
        {
            if (!HasPutAside(player))
            {
                return;
            }
            // Not in a run any more, or it ended while the player was dead: everything goes
            // back at this spawn.
            if (ActiveRun == 0 || restoreOnSpawn)
            {
                restoreOnSpawn = false;
                Restore(player);
                return;
            }
            // Still in the run: the respawned character gets the run's skill level again.
            RaiseSkills(player);
        }

        // A tombstone laid down while someone is gladiating belongs to the run, and the host's
        // sweep is what collects it back.
        [HarmonyPatch(typeof(TombStone), "Setup")]
        private static class TombStoneSetup
        {
            private static void Postfix(TombStone __instance)
            {
                // Tombstones are tagged only in runs that took the gear, since otherwise the
                // tombstone holds the player's own things.
                if (ActiveRun == 0 || !GearPutAside || !__instance.m_nview || !__instance.m_nview.IsValid())
                {
                    return;
                }
                // The run id stored as a ZDO int lets the sweep match the tombstone to its run.
                __instance.m_nview.GetZDO().Set(RunItemKey, ActiveRun);
            }
        }

        // Items dropped during a run belong to the run too.
        [HarmonyPatch(typeof(ItemDrop), "DropItem")]
        private static class DropItem
        {
            private static void Postfix(ItemDrop __result)
            {
                // As with tombstones, drops are tagged only in a run that took the gear, and only
                // when the drop has a valid net view.
                if (ActiveRun == 0 || !GearPutAside || !__result || !__result.m_nview || !__result.m_nview.IsValid())
                {
                    return;
                }
                // The armory's own stock is its restock's to claim: tagging it as run loot
                // would let the sweep collect it as well.
                if (__result.m_nview.GetZDO().GetInt(ValhallaGauntlet.Armory.ArmoryStock.RestockKey, 0) != 0)
                {
                    return;
                }
                // Tagged with the active run id so that the host's sweep collects the drop along
                // with the run's other loot.
                __result.m_nview.GetZDO().Set(RunItemKey, ActiveRun);
            }
        }
    }
}
