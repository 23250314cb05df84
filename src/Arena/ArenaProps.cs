/*
 * Builds the rune stone and ready bell prefabs from vanilla ones and carries taps on them to the
 * host. Register hooks Create to Jotunn's vanilla-prefabs event, and Create unhooks itself after
 * one run. Each builder clones a template, strips its vanilla behaviour and attaches the
 * gauntlet's own component. On a tap, GauntletRuneStone and GauntletBell call AskStone, AskBell or
 * AskVote, which go through ToHost to the handlers that RegisterRpc sets up. Hover text reads this
 * client's last HUD state, so what the stone offers follows the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValhallaGauntlet.Arena
{
    /// <summary>
    /// The two pieces the gauntlet adds: a rune stone and a ready bell. They're cloned once, when vanilla
    /// prefabs become available, from the vanilla prefabs they grow from, with those prefabs' own
    /// interaction stripped.<br/>
    /// The rune stone starts the run, cycles the difficulty, takes curse votes and ends the run
    /// (<see cref="GauntletRuneStone"/>); the bell tells the host a fighter is ready for the next wave
    /// (<see cref="GauntletBell"/>).
    /// </summary>
    internal static class ArenaProps
    {
        /// <summary>Right to start, left to change the difficulty (<see cref="GauntletRuneStone"/>).</summary>
        public const string RuneStoneName = "ValhallaGauntlet_RuneStone";

        public const string ReadyBellName = "ValhallaGauntlet_ReadyBell";

        private const string RuneStoneTemplate = "BossStone_Eikthyr";
        private const string BellHolderTemplate = "fader_bellholder";
        private const string BellItem = "Bell";

        /// <summary>
        /// Sent over the RPC as an int and cast back on the host, so member order is the value
        /// sent: Start 0, NextDifficulty 1, End 2.
        /// </summary>
        public enum StoneAction {Start, NextDifficulty, End}

        /// <summary>To the host, which is the one that decides.</summary>
        public const string StoneRpc = "ValhallaGauntlet_Stone";

        public const string BellRpc = "ValhallaGauntlet_Bell";

        public const string VoteRpc = "ValhallaGauntlet_CurseVote";

        public static void Register()
        {
            // Only subscribes. The prefabs are made when Jotunn raises the event.
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribes first, so a later raise of the event can't clone the prefabs again
            // under the same names.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            CreateRuneStone();
            CreateBell();
        }

        private static void CreateRuneStone()
        {
            // If the template is missing, this warns and skips, and arenas are built without this
            // piece.
            if (!PrefabManager.Instance.GetPrefab(RuneStoneTemplate))
            {
                Jotunn.Logger.LogWarning($"No '{RuneStoneTemplate}' to make the rune stone from; arenas are built without it.");
                return;
            }
            GameObject stone = PrefabManager.Instance.CreateClonedPrefab(RuneStoneName, RuneStoneTemplate);
            Strip(stone);
            stone.AddComponent<GauntletRuneStone>();
            PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(stone, false));
        }

        /// <summary>
        /// The bell holder gets the bell item's attach model hung in it, with its rigidbodies removed.
        /// Without the model it still rings.
        /// </summary>
        private static void CreateBell()
        {
            if (!PrefabManager.Instance.GetPrefab(BellHolderTemplate))
            {
                Jotunn.Logger.LogWarning($"No '{BellHolderTemplate}' to make the ready bell from; arenas are built without it.");
                return;
            }
            GameObject bell = PrefabManager.Instance.CreateClonedPrefab(ReadyBellName, BellHolderTemplate);
            // The frame's ItemStand supplies the attach point. It is read here, before Strip
            // removes the ItemStand, which is why Strip runs last.
            ItemStand holder = bell.GetComponentInChildren<ItemStand>(true);
            Transform stand = holder ? holder.m_attachOther : null;
            GameObject bellPrefab = PrefabManager.Instance.GetPrefab(BellItem);
            // Uses the bell item's "attach" child as the hung model. Any missing link falls
            // through to the warning.
            Transform attach = bellPrefab ? bellPrefab.transform.Find("attach") : null;
            if (stand && attach)
            {
                // false keeps the model's local transform, which is then zeroed so the model sits
                // exactly at the stand's point.
                GameObject model = Object.Instantiate(attach.gameObject, stand, false);
                model.name = "bell";
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.identity;
                // The rigidbodies are removed at once, so none remain on the prefab when it is
                // registered.
                foreach (Rigidbody body in model.GetComponentsInChildren<Rigidbody>(true))
                    Object.DestroyImmediate(body);
            }
            else Jotunn.Logger.LogWarning("Couldn't hang the bell in the ready bell's frame; it's rung all the same.");
            Strip(bell);
            bell.AddComponent<GauntletBell>();
            PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(bell, false));
        }

        /// <summary>The prefab's own interaction, destruction and drops come off, and so do the network
        /// views and synced transforms of its children; the root's view stays.</summary>
        private static void Strip(GameObject prefab)
        {
            List<Component> unwanted = new List<Component>();
            // true includes inactive children. Components are collected into a list first and
            // destroyed afterwards, so the scan isn't disturbed by removals.
            foreach (Component component in prefab.GetComponentsInChildren<Component>(true))
            {
                // Transforms can't be removed, and null entries are skipped.
                if (!component || component is Transform) continue;
                // Anything hoverable or interactable would compete with the gauntlet component's
                // own hover and interaction. Destruction, drop and wear components go as well.
                bool own = component is Hoverable || component is Interactable || component is BossStone ||
                           component is RuneStone || component is ItemStand || component is Destructible ||
                           component is DropOnDestroyed || component is WearNTear;
                // Network views and synced transforms on children are removed, so only the root is
                // networked. The root's ZNetView stays.
                bool foreign = component.gameObject != prefab &&
                               (component is ZNetView || component is ZSyncTransform);
                if (own || foreign) unwanted.Add(component);
            }
            foreach (Component component in unwanted) Object.DestroyImmediate(component);
        }

        /// <summary>
        /// The stone's and the bell's taps, and the curse votes, go to the host, which runs the run.
        /// </summary>
        public static void RegisterRpc()
        {
            // Every peer registers these handlers, but each one acts only on the server and only
            // while a GauntletRun instance exists; otherwise the call is dropped. The sender id
            // and the tapped piece's position are passed on to the run.
            ZRoutedRpc.instance.Register<int, bool, Vector3>(VoteRpc, (long sender, int ballot, bool accept, Vector3 at) =>
            {
                if (ZNet.instance && ZNet.instance.IsServer() && Run.GauntletRun.Instance)
                    Run.GauntletRun.Instance.OnCurseVote(sender, ballot, accept, at);
            });
            ZRoutedRpc.instance.Register<int, Vector3>(StoneRpc, (long sender, int action, Vector3 at) =>
            {
                if (ZNet.instance && ZNet.instance.IsServer() && Run.GauntletRun.Instance)
                    Run.GauntletRun.Instance.OnRuneStone(sender, (StoneAction)action, at);
            });
            ZRoutedRpc.instance.Register<Vector3>(BellRpc, (long sender, Vector3 at) =>
            {
                if (ZNet.instance && ZNet.instance.IsServer() && Run.GauntletRun.Instance)
                    Run.GauntletRun.Instance.OnBell(sender, at);
            });
        }

        public static void AskStone(StoneAction action, Vector3 at)
        {
            ToHost(StoneRpc, (int)action, at);
        }

        public static void AskBell(Vector3 at)
        {
            ToHost(BellRpc, at);
        }

        public static void AskVote(int ballot, bool accept, Vector3 at)
        {
            ToHost(VoteRpc, ballot, accept, at);
        }

        /// <summary>The host sends to his own routed id; the others to the server peer.</summary>
        internal static void ToHost(string rpc, params object[] args)
        {
            ZNet net = ZNet.instance;
            if (!net || ZRoutedRpc.instance == null) return;
            // On the host this is its own routed id. On a client it is the server peer's uid, or 0
            // when there is no server peer.
            long host = net.IsServer() ? ZRoutedRpc.instance.m_id : net.GetServerPeer()?.m_uid ?? 0L;
            if (host == 0) return; // no session yet
            ZRoutedRpc.instance.InvokeRoutedRPC(host, rpc, args);
        }

        public static string Key(bool alt)
        {
            // The $KEY_ tokens stay raw until Localize fills them in. alt shows the key
            // combination for the alternative interaction.
            return alt ? "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>]" : "[<color=yellow><b>$KEY_Use</b></color>]";
        }

        /// <summary>Fills in the $KEY_ keys through Valheim's localization, once it's there.</summary>
        public static string Localize(string text) { return Localization.instance == null ? text : Localization.instance.Localize(text); }
    }

    /// <summary>The rune stone: begins the gauntlet and changes its difficulty, shows the difficulty's
    /// record, and during a run takes curse votes and ends the run.</summary>
    internal class GauntletRuneStone : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// A second alt tap within 5 s ends the run. NegativeInfinity means no end is pending.
        /// </summary>
        const float ConfirmSeconds = 5f;
        float endAsked = float.NegativeInfinity;

        /// <summary>The arena's table, which holds the records; looked up at most every 3 s.</summary>
        private ZNetView table;
        /// <summary>
        /// No new table search is made before this time.
        /// </summary>
        private float tableLookup;

        public string GetHoverName()
        {
            return "Rune stone of the Gauntlet";
        }

        public float GetHoverOffset() { return 0f; }

        public string GetHoverText()
        {
            List<string> lines = new List<string> {"Rune stone of the Gauntlet"};
            // A non-null HUD state means a run is on, as this client sees it. The hover then
            // offers voting and ending instead of starting.
            Run.HudState state = Ui.GauntletHud.Current;
            if (state != null)
            {
                lines.Add($"The gauntlet is on: wave {state.Wave}, {state.Difficulty}.");
                if (state.VoteId != 0)
                {
                    // A strict majority of eligible voters: 5 eligible need 5/2+1 = 3, 4 need 3,
                    // and 0 need 1.
                    int needed = state.VoteEligible / 2 + 1;
                    lines.Add($"Curse challenge: <color=orange>{state.VoteCurse}</color>");
                    if (Run.GauntletCurses.TryParse(state.VoteCurse, out Run.Curse curse))
                        lines.Add($"<size=14>{Run.GauntletCurses.Blurb(curse)}</size>");
                    lines.Add($"Beat wave {state.Wave} with it: {Ui.GauntletHud.ChallengeReward(state)}");
                    lines.Add($"For it: {state.VoteYes} of {state.VoteEligible} (it takes {needed})");
                    if (state.CanVote)
                        lines.Add($"{ArenaProps.Key(false)} {(state.MyVote ? "Take your vote back" : "Vote for it")}");
                    else lines.Add("<size=14>Only the run's players, alive at the arena, can vote.</size>");
                }
                lines.Add($"{ArenaProps.Key(true)} End the run");
                return ArenaProps.Localize(string.Join("\n", lines));
            }

            // With no run on, the stone shows the configured default difficulty. Changing it is a
            // NextDifficulty request to the host.
            Difficulty difficulty = GauntletConfig.DefaultDifficulty.Value;
            lines.Add($"{ArenaProps.Key(false)} Begin the gauntlet on {difficulty}");
            // Lists every difficulty in enum order with the current one in orange, for example
            // "Easy · Normal · Hard" with Normal highlighted.
            string alternatives = string.Join(" · ", Enum.GetValues(typeof(Difficulty)).Cast<Difficulty>()
                .Select(d => d == difficulty ? $"<color=orange>{d}</color>" : d.ToString()).ToArray());
            lines.Add($"{ArenaProps.Key(true)} Difficulty: {alternatives}");
            lines.Add(Record(difficulty));
            lines.Add("<size=14>Everyone in the arena or the armory when it begins takes part.</size>");
            return ArenaProps.Localize(string.Join("\n", lines));
        }

        /// <summary>The difficulty's best wave as kept on the arena's table.</summary>
        private string Record(Difficulty difficulty)
        {
            // The table is cached. While none is found, FindTable runs at most once every 3 s,
            // because hover text is rebuilt often.
            if (!table && Time.time >= tableLookup)
            {
                tableLookup = Time.time + 3f;
                table = ArenaBuilder.FindTable(transform.position, out _);
            }
            // A table that is gone or has lost its ZDO gives an empty line.
            if (!table || !table.IsValid()) return "";
            int waveKey, ownerKey;
            // The record's wave and holder sit under per-difficulty keys on the table's ZDO. A
            // wave of 0 or less counts as no record.
            Run.GauntletScore.RecordKeys(difficulty, out waveKey, out ownerKey);
            int best = table.GetZDO().GetInt(waveKey, 0);
            if (best <= 0) return $"No record on {difficulty} yet";
            return $"Best on {difficulty}: wave {best} ({table.GetZDO().GetString(ownerKey, "")})";
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding, and taps by other humanoids, are ignored; returning false tells the game
            // nothing happened.
            if (hold || user != Player.m_localPlayer) return false;
            Run.HudState state = Ui.GauntletHud.Current;
            if (state != null)
            {
                if (!alt)
                {
                    // A plain tap cancels any pending end confirmation.
                    endAsked = float.NegativeInfinity;
                    // If a vote is open and this player may vote, the tap flips their ballot.
                    // Sending !MyVote votes for the curse if they hadn't voted, and takes the vote
                    // back if they had.
                    if (state.VoteId != 0 && state.CanVote)
                    {
                        ArenaProps.AskVote(state.VoteId, !state.MyVote, transform.position);
                        return true;
                    }

                    user.Message(MessageHud.MessageType.Center, $"The gauntlet is on: wave {state.Wave}.");
                    return true;
                }

                // The first alt tap, or one more than 5 s after the last, only asks for
                // confirmation. Example: taps at 10 s and 13 s end the run, while taps at 10 s and
                // 16 s just ask again.
                if (Time.time - endAsked > ConfirmSeconds)
                {
                    endAsked = Time.time;
                    user.Message(MessageHud.MessageType.Center, "End the run? Do it again to end it.");
                    return true;
                }

                // Reset, so a later alt tap starts the confirmation over.
                endAsked = float.NegativeInfinity;
                ArenaProps.AskStone(ArenaProps.StoneAction.End, transform.position);
                return true;
            }

            // With no run on, the host receives Start or NextDifficulty, and this client changes
            // nothing itself.
            ArenaProps.AskStone(alt ? ArenaProps.StoneAction.NextDifficulty : ArenaProps.StoneAction.Start, transform.position);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Items used on the stone do nothing.
            return false;
        }
    }

    /// <summary>
    /// The ready bell: between waves, fighters ring it when they're ready, and the host brings the next
    /// wave sooner.
    /// </summary>
    internal class GauntletBell : MonoBehaviour, Hoverable, Interactable
    {
        const float Cooldown = 1.5f;
        /// <summary>
        /// Rings less than 1.5 s apart are refused, so repeated taps send at most one RPC per 1.5
        /// s.
        /// </summary>
        float rungAt = float.NegativeInfinity;

        public string GetHoverName()
        {
            return "Ready bell";
        }

        public float GetHoverOffset() { return 0f; }

        public string GetHoverText()
        {
            Run.HudState gauntlet = Ui.GauntletHud.Current;
            string text = "Ready bell";
            // During an intermission, the prompt names the wave the ring is for. When the host
            // reports a needed count, it also shows how many are ready.
            if (gauntlet != null && gauntlet.Phase == Run.RunPhase.Intermission)
            {
                text += $"\n{ArenaProps.Key(false)} Ring: I'm ready for wave {gauntlet.Wave}";
                if (gauntlet.ReadyNeeded > 0) text += $"\nReady: {gauntlet.Ready} of {gauntlet.ReadyNeeded}";
            }
            else text += $"\n{ArenaProps.Key(false)} Ring" +
                         (gauntlet == null ? "\n<size=14>Between waves, fighters ring it when they're ready, and the wave comes sooner.</size>" : "");
            return ArenaProps.Localize(text);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Refused taps return false and don't restart the cooldown.
            if (hold || user != Player.m_localPlayer || Time.time - rungAt < Cooldown) return false;
            rungAt = Time.time;
            // This only sends the request; the host counts the ring.
            ArenaProps.AskBell(transform.position);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
