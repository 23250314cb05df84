/*
 * Draws the arena mode's client display on top of the game's HUD: a wave banner, a floor-danger
 * overlay and an end-of-run results board. Host packets arrive through two routed RPCs and land in
 * static fields (the banner state with its arrival time, and the last score with its expiry time),
 * so any code can push or read them. The component's per-frame Update then builds each piece of UI
 * lazily, once the game HUD and Jotunn's fonts exist, and refreshes or hides it from that static
 * state. Countdowns are never resent every frame: they are measured from the time the banner
 * arrived.
 */
using System.Collections.Generic;
using ValhallaGauntlet.Run;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ValhallaGauntlet.Ui
{
    /// <summary>
    /// Client half: shows the wave banner and draws the results board in Jotunn's GUI layer.
    /// </summary>
    internal class GauntletHud : MonoBehaviour
    {
        public const string HudRpc = "ValhallaGauntlet_Hud";
        public const string ScoreRpc = "ValhallaGauntlet_Score";
        /// <summary>
        /// A banner older than this counts as gone, so the host has to resend it within four
        /// seconds or the display disappears.
        /// </summary>
        private const float StaleSeconds = 4f;
        /// <summary>
        /// How long the results board stays up after it arrives or is toggled back on.
        /// </summary>
        private const float ScoreSeconds = 30f;
        private const float Top = 10f;
        private const float HudWidth = 520f;
        private const float ScoreWidth = 660f;
        private static readonly Color Chain = new Color(1f, 0.5f, 0.32f);
        private static readonly Color Faint = new Color(0.75f, 0.72f, 0.66f);

        private static GauntletHud instance;
        /// <summary>
        /// Shared by Current, UpdateHud and CurseLine; stateTime is its arrival time, the base for
        /// every countdown.
        /// </summary>
        private static HudState state;
        private static float stateTime;
        private static RunScore lastScore;
        private static float scoreUntil;
        /// <summary>
        /// Set whenever a new or re-shown score must replace the panel that is already built.
        /// </summary>
        private static bool scoreDirty;

        private GameObject hudRoot;
        private RectTransform hudRect;
        private Text title, line, extra, standing, vote, perks;
        private GameObject scoreRoot;
        private GameObject lavaRoot;
        private Image lavaGlow;
        private Text lavaText;

        private void Awake() => instance = this;

        public static void RegisterRpc()
        {
            // Clears the last world's banner and score before the handlers are registered again.
            state = null;
            lastScore = null;
            scoreUntil = 0;
            var zrpc = ZRoutedRpc.instance;
            zrpc.Register<ZPackage>(HudRpc, (sender, pkg) =>
            {
                // Packets are only acted on when FromHost accepts the sender; anything else is
                // dropped silently.
                if (RunSnapshot.FromHost(sender))
                    Show(HudState.Read(pkg));
            });
            zrpc.Register<ZPackage>(ScoreRpc, (sender, pkg) =>
            {
                if (RunSnapshot.FromHost(sender))
                    ShowScore(RunScore.Read(pkg));
            });
        }

        public static void Show(HudState hud)
        {
            state = hud;
            // Stamping the arrival time both restarts the stale timer and re-anchors every
            // countdown on the banner.
            stateTime = Time.time;
            PerkEffects.Heard(hud);
        }

        /// <summary>The running wave banner, or null once it has gone stale or the arena is gone.</summary>
        public static HudState Current => state != null && state.Active && Time.time - stateTime < StaleSeconds ? state : null;

        public static void ShowScore(RunScore score)
        {
            // The score is kept after the board fades so ToggleScore can show it again.
            lastScore = score;
            scoreUntil = Time.time + ScoreSeconds;
            scoreDirty = true;
            // The console log is still the record once the panel has faded or been put away.
            foreach (var text in score.Lines())
                ArenaCommand.Print(text);
        }

        /// <summary>Called by "arena score": shows the panel again, or puts it away if it is already up.</summary>
        public static string ToggleScore()
        {
            if (lastScore == null)
                return "No run has ended since you came into this world.";
            // The board counts as up while its expiry time has not passed; setting it to zero
            // makes the next UpdateScore destroy the panel.
            if (Time.time < scoreUntil)
            {
                scoreUntil = 0;
                return "Score hidden.";
            }
            scoreUntil = Time.time + ScoreSeconds;
            // Marked dirty so UpdateScore rebuilds a fresh panel instead of reusing one.
            scoreDirty = true;
            return string.Join("\n", lastScore.Lines());
        }

        /// <summary>
        /// The three parts are independent, and each hides itself when it has nothing to show.
        /// </summary>
        private void Update()
        {
            UpdateHud();
            UpdateScore();
            UpdateLava();
        }

        /// <summary>The floor-is-lava vignette: a warning before, a full overlay while anyone's feet hurt.</summary>
        private void UpdateLava()
        {
            CurseEffects.LavaState lava = CurseEffects.LocalLava;
            // With the state off or no local player the overlay is only hidden, never destroyed,
            // so it can be reused later.
            if (lava == CurseEffects.LavaState.None || !Player.m_localPlayer)
            {
                if (lavaRoot)
                    lavaRoot.SetActive(false);
                return;
            }
            // BuildLava returns false until the game HUD and the font exist, so building is simply
            // retried every frame.
            if (!BuildLava())
                return;
            lavaRoot.SetActive(true);
            bool on = lava == CurseEffects.LavaState.Lava;
            // A slow pulse for the warning, a fast one for the real thing.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * (on ? 9f : 5f));
            // The warning glow reaches at most 5% opacity, while the full overlay swings between
            // 16% and 26%.
            lavaGlow.color = new Color(1f, 0.32f, 0.02f, on ? 0.16f + 0.1f * pulse : 0.05f * pulse);
            lavaText.text = on ? "THE FLOOR IS LAVA! JUMP!" : "The floor is getting hot...";
            lavaText.color = on ? new Color(1f, 0.55f, 0.1f) : new Color(1f, 0.75f, 0.4f, 0.6f + 0.4f * pulse);
        }

        private bool BuildLava()
        {
            // Built only once; after that the same objects are shown, hidden and recoloured.
            if (lavaRoot)
                return true;
            if (!Hud.instance || !Hud.instance.m_rootObject)
                return false;
            Font font = GUIManager.Instance.AveriaSerifBold;
            if (!font)
                return false;
            lavaRoot = new GameObject("ValhallaGauntletLava", typeof(RectTransform));
            var root = (RectTransform)lavaRoot.transform;
            root.SetParent(Hud.instance.m_rootObject.transform, false);
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            // Zero offsets with full anchors make the overlay cover the whole HUD.
            root.offsetMin = root.offsetMax = Vector2.zero;
            // First, so rune stones and the results board paint over the glow.
            root.SetAsFirstSibling();
            lavaGlow = lavaRoot.AddComponent<Image>();
            lavaGlow.raycastTarget = false;
            // AddText's stretched layout is overwritten just below with a fixed, centred box.
            lavaText = AddText(root, font, 34, GUIManager.Instance.ValheimOrange, Vector2.zero, new Vector2(900, 50), TextAnchor.MiddleCenter);
            // Anchored to the middle height, under the HUD's own banner which hangs off the top.
            var rect = (RectTransform)lavaText.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.7f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(900, 50);
            lavaRoot.SetActive(false);
            return true;
        }

        private void UpdateHud()
        {
            // Current is null for no banner, an inactive arena or a banner older than
            // StaleSeconds.
            if (Current == null || !Player.m_localPlayer)
            {
                if (hudRoot)
                    hudRoot.SetActive(false);
                return;
            }
            if (!BuildHud())
                return;
            hudRoot.SetActive(true);

            title.text = $"Wave {state.Wave}  ·  {state.Biome}" + (state.Boss ? "  ·  Boss" : "")
                + (state.Difficulty != Difficulty.Normal ? $"  ·  {state.Difficulty}" : "");
            bool rest = state.Phase == RunPhase.Intermission;
            if (rest)
            {
                // Anchored to the moment the banner was drawn, so the count keeps moving between updates.
                float left = Mathf.Max(0, state.SecondsLeft - (Time.time - stateTime));
                // A ReadyNeeded of zero or below leaves out the ready count.
                string ready = state.ReadyNeeded > 0 ? $"   ·   Ready {state.Ready} of {state.ReadyNeeded}" : "";
                line.text = "Gear up! The wave starts in " + RunScore.Clock(Mathf.Ceil(left)) + ready;
            }
            else if (state.Paused)
                line.text = "Paused: waiting for the host to come back";
            else
            {
                // A staggered wave keeps its monsters off the board until each group's turn.
                string more = "";
                // A negative value means no group is waiting, and the "More in" part is left out.
                if (state.NextGroupSeconds >= 0)
                {
                    float next = Mathf.Max(0, state.NextGroupSeconds - (Time.time - stateTime));
                    more = "   ·   More in " + RunScore.Clock(Mathf.Ceil(next));
                }
                line.text = $"Monsters left {state.MonstersLeft} of {state.MonstersTotal}{more}   ·   Kills {state.Kills}";
            }
            extra.text = CurseLine(rest);
            // Shown only during a fight, and only when someone is down.
            standing.text = !rest && state.InFight < state.Fighters
                ? $"{state.InFight} of {state.Fighters} fighters standing" : "";
            string challenge = ChallengeReward(state);
            // During the rest an open vote (a non-zero VoteId) gets the two-row vote text;
            // otherwise an accepted challenge gets one reminder line, or the line stays empty.
            vote.text = rest && state.VoteId != 0
                ? $"Curse challenge: {state.VoteCurse}   ·   {state.VoteYes} of {state.VoteEligible} for"
                  + (state.CanVote && state.MyVote ? ", you too" : "") + "\nWin " + challenge + ": vote at the rune stone"
                : state.ChallengeReward > 0 ? "Curse challenge on: beat the wave for " + challenge : "";
            // The perk prompt only appears in the rest, and only when PerkPanel.CanPick allows a
            // pick.
            perks.text = rest && PerkPanel.CanPick(state, out _)
                ? GauntletPerks.Picks(state.PerkPicks) + " to spend: press [" + PerkPanel.KeyName + "]" : "";
            // Lay the optional lines out from the top, each wrapping onto as many rows as its text needs.
            float drop = -60;
            // This order overrides the slots BuildHud gave these lines, and empty lines take no
            // space.
            foreach (Text optional in new[] { extra, vote, perks, standing })
            {
                if (optional.text.Length == 0)
                    continue;
                ((RectTransform)optional.transform).anchoredPosition = new Vector2(0, drop);
                // The vote text has two rows ("\n"), so it takes 48 units, matching its 48-high
                // box. Example: a rest with curses, a vote and perks puts extra at -60, vote at
                // -84 and perks at -132, ending at -156.
                drop -= optional == vote && rest && state.VoteId != 0 ? 48 : 24;
            }
            // The band shrinks to fit: -156 gives a height of 158, and with no optional lines -60
            // gives 62.
            hudRect.sizeDelta = new Vector2(HudWidth, -drop + 2);
        }

        /// <summary>A challenge's two halves joined.</summary>
        public static string ChallengeReward(HudState hud)
        {
            string loot = GauntletCurses.Treasures(hud.ChallengeReward);
            // With no perk picks the reward is just the loot text.
            return hud.ChallengePicks <= 0 ? loot
                : loot + " + " + GauntletPerks.Picks(hud.ChallengePicks) + " each";
        }

        /// <summary>The curse line for the banner, kept readable in both the fight and the rest between waves.</summary>
        private static string CurseLine(bool intermission)
        {
            bool curses = !string.IsNullOrEmpty(state.Curses);
            var parts = new List<string>();
            // The rest talks about the coming wave, so the bait, chain and swap parts below are
            // only shown in a fight.
            if (intermission)
            {
                if (state.HarpoonNext)
                    parts.Add("Next wave HARPOONED");
                if (curses)
                    parts.Add(state.HarpoonNext ? "CURSED: " + state.Curses : "Next wave CURSED: " + state.Curses);
                return string.Join("   ·   ", parts.ToArray());
            }
            // Chains are only listed when the banner says so and GauntletChains reports that any
            // exist. UpdateHud has already made sure a local player exists for the ZDOID lookup.
            if (state.Chained && GauntletChains.Any)
            {
                // Who's holding the chain matters when you can't reach them to ask.
                List<string> partners = GauntletChains.PartnerNames(Player.m_localPlayer.GetZDOID());
                parts.Add(partners.Count > 0 ? "HARPOONED to " + string.Join(" and ", partners.ToArray()) : "HARPOONED");
            }
            if (curses)
                parts.Add("CURSED: " + state.Curses);
            // The local player's own bait takes priority over the name the host sent.
            if (CurseEffects.LocalIsBait)
                parts.Add("YOU smell delicious");
            else if (!string.IsNullOrEmpty(state.Bait))
                parts.Add(state.Bait + " smells delicious");
            // A negative SwapSeconds means no swap is pending; otherwise it counts down from the
            // banner's arrival, like the other timers.
            if (state.SwapSeconds >= 0)
            {
                float left = Mathf.Max(0, state.SwapSeconds - (Time.time - stateTime));
                parts.Add("swap in " + RunScore.Clock(Mathf.Ceil(left)));
            }
            return string.Join("   ·   ", parts.ToArray());
        }

        private bool BuildHud()
        {
            if (hudRoot)
                return true;
            if (!Hud.instance || !Hud.instance.m_rootObject)
                return false; // the game's own HUD isn't built yet
            Font font = GUIManager.Instance.AveriaSerifBold;
            if (!font)
                return false; // on a dedicated server the fonts aren't made and the GUI simply isn't here
            hudRoot = new GameObject("ValhallaGauntletHud", typeof(RectTransform));
            hudRect = (RectTransform)hudRoot.transform;
            hudRect.SetParent(Hud.instance.m_rootObject.transform, false);
            // Hangs from the top centre of the game HUD, Top units down; the 86 height is only a
            // starting value, because UpdateHud resizes it every frame.
            hudRect.anchorMin = hudRect.anchorMax = new Vector2(0.5f, 1);
            hudRect.pivot = new Vector2(0.5f, 1);
            hudRect.anchoredPosition = new Vector2(0, -Top);
            hudRect.sizeDelta = new Vector2(HudWidth, 86);

            // A flat-color image rather than Jotunn's Woodpanel.
            Image band = hudRoot.AddComponent<Image>();
            band.color = new Color(0f, 0f, 0f, 0.5f);
            band.raycastTarget = false;

            var g = GUIManager.Instance;
            // A negative width on these stretched texts insets them 8 units on each side of the
            // band.
            title = AddText(hudRect, font, 24, g.ValheimOrange, new Vector2(0, -6), new Vector2(-16, 30), TextAnchor.MiddleCenter);
            line = AddText(hudRect, font, 18, g.ValheimBeige, new Vector2(0, -36), new Vector2(-16, 24), TextAnchor.MiddleCenter);
            extra = AddText(hudRect, font, 18, Chain, new Vector2(0, -60), new Vector2(-16, 24), TextAnchor.MiddleCenter);
            standing = AddText(hudRect, font, 18, Faint, new Vector2(0, -84), new Vector2(-16, 24), TextAnchor.MiddleCenter);
            // UpperCenter keeps the first row of the two-row vote text at the top of its 48-unit
            // box.
            vote = AddText(hudRect, font, 16, Chain, new Vector2(0, -108), new Vector2(-16, 48), TextAnchor.UpperCenter);
            perks = AddText(hudRect, font, 17, g.ValheimYellow, new Vector2(0, -156), new Vector2(-16, 24), TextAnchor.MiddleCenter);
            // Long lines wrap or shrink to stay inside the banner.
            ShrinkToFit(vote);
            ShrinkToFit(perks);

            ShrinkToFit(title);
            ShrinkToFit(line);
            ShrinkToFit(extra);
            ShrinkToFit(standing);
            // Kept hidden until UpdateHud has text to show.
            hudRoot.SetActive(false);
            return true;
        }

        private void UpdateScore()
        {
            // When the score expires, is toggled off or there is no player, the panel is destroyed
            // rather than hidden, so the next showing is always rebuilt.
            if (lastScore == null || Time.time >= scoreUntil || !Player.m_localPlayer)
            {
                if (scoreRoot)
                    Destroy(scoreRoot);
                scoreRoot = null;
                return;
            }
            if (!scoreRoot || scoreDirty)
            {
                // The flag is cleared before the build, but if BuildScore fails scoreRoot stays
                // null, so the !scoreRoot check retries on the next frame.
                scoreDirty = false;
                if (scoreRoot)
                    Destroy(scoreRoot);
                scoreRoot = BuildScore(lastScore);
                if (!scoreRoot)
                    return;
            }
            // Hidden while a menu, the inventory or the map is open.
            bool covered = Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen();
            // SetActive is only called when the visibility really has to change.
            if (scoreRoot.activeSelf == covered)
                scoreRoot.SetActive(!covered);
        }

        private static GameObject BuildScore(RunScore score)
        {
            // Prefers Jotunn's front GUI layer; when that is missing it falls back to the game HUD
            // root, and with neither it gives up below.
            Transform parent = GUIManager.CustomGUIFront ? GUIManager.CustomGUIFront.transform
                : Hud.instance ? Hud.instance.m_rootObject.transform : null;
            Font serif = GUIManager.Instance.AveriaSerifBold;
            // NorseBold is optional; without it the title uses the serif font.
            Font norse = GUIManager.Instance.NorseBold ? GUIManager.Instance.NorseBold : serif;
            if (!parent || !serif)
                return null;

            // A BestWave of zero means there is no arena record to show.
            bool hasBest = score.BestWave > 0;
            bool note = !string.IsNullOrEmpty(score.Note);
            // The height matches the rows added below: 234 for the fixed rows and margins, 30 for
            // a new-best row or 54 for a best row plus its "by" row, 24 for a note and 28 per
            // fighter. Example: an old best, no note and three fighters gives 234 + 54 + 84 = 372.
            float height = 234 + (hasBest ? (score.NewBest ? 30 : 54) : 0) + (note ? 24 : 0)
                + 28 * score.Fighters.Count;
            GameObject panel = GUIManager.Instance.CreateWoodpanel(parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0, -70), ScoreWidth, height, false);
            panel.name = "ValhallaGauntletScore";

            var root = (RectTransform)panel.transform;
            // The board is for reading, never clicking; nothing on it takes the mouse.
            foreach (Graphic graphic in panel.GetComponentsInChildren<Graphic>())
                graphic.raycastTarget = false;

            // y is the top of the next row, measured down from the panel's top edge; Row and
            // Columns move it down by each row's height.
            float y = -18;
            bool normal = score.Difficulty == Difficulty.Normal;
            string diffTag = normal ? "" : $" on {score.Difficulty}";
            // The big title is not shrunk to fit, so it always keeps its 40-point size.
            Row(root, norse, 40, GUIManager.Instance.ValheimOrange, ref y, 48, normal ? "The Gauntlet" : $"The Gauntlet: {score.Difficulty}", fit: false);
            Row(root, serif, 20, GUIManager.Instance.ValheimBeige, ref y, 30, GauntletPlayers.Localize(score.Headline));
            Row(root, serif, 20, GUIManager.Instance.ValheimBeige, ref y, 30, $"Waves beaten {score.WavesBeaten}   ·   Kills {score.Kills}   ·   Time {RunScore.Clock(score.Seconds)}");
            if (hasBest && score.NewBest)
                Row(root, serif, 20, GUIManager.Instance.ValheimYellow, ref y, 30, $"A new best for this arena{diffTag}: wave {score.BestWave}!");
            else if (hasBest)
            {
                Row(root, serif, 20, GUIManager.Instance.ValheimYellow, ref y, 30, $"This arena's best{diffTag}: wave {score.BestWave}");
                Row(root, serif, 16, Faint, ref y, 24, "by " + score.BestBy);
            }
            if (note)
                Row(root, serif, 16, Faint, ref y, 24, score.Note);
            // The gaps here and before the footer are part of the 234 base in the height sum.
            y -= 12;
            Columns(root, serif, 18, GUIManager.Instance.ValheimOrange, ref y, "Fighter", "Kills", "Damage", "Deaths");
            foreach (FighterScore fighter in score.Fighters)
                Columns(root, serif, 18, GUIManager.Instance.ValheimBeige, ref y, fighter.Name, fighter.Kills.ToString(), fighter.Damage.ToString("0"), fighter.Deaths.ToString());
            y -= 8;
            Row(root, serif, 15, Faint, ref y, 24, "Type 'arena score' in the console to see this again, or to close it.");
            return panel;
        }

        private static void Row(RectTransform parent, Font font, int size, Color color, ref float y, float height, string text, bool fit = true)
        {
            // Stretched across the panel with 20 units clear on each side.
            Text label = AddText(parent, font, size, color, new Vector2(0, y), new Vector2(-40, height), TextAnchor.MiddleCenter);
            label.text = text;
            if (fit)
                ShrinkToFit(label);
            y -= height;
        }

        /// <summary>Long lines wrap or shrink instead of overflowing past the panel edge.</summary>
        private static void ShrinkToFit(Text text)
        {
            // Text wraps first, then best-fit shrinks it until the wrapped rows fit the box
            // height. Anything that still does not fit is cut off.
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 10;
            // The largest size allowed is the size the text was made with, so short text never
            // grows.
            text.resizeTextMaxSize = text.fontSize;
        }

        private static void Columns(RectTransform parent, Font font, int size, Color color, ref float y, string name, string kills, string damage, string deaths)
        {
            // Columns across the panel: the name left, the numbers lined up underneath each other.
            Cell(parent, font, size, color, y, -300, 300, 28, name, TextAnchor.MiddleLeft);
            Cell(parent, font, size, color, y, 20, 100, 28, kills, TextAnchor.MiddleCenter);
            Cell(parent, font, size, color, y, 120, 100, 28, damage, TextAnchor.MiddleCenter);
            Cell(parent, font, size, color, y, 220, 90, 28, deaths, TextAnchor.MiddleCenter);
            y -= 28;
        }

        private static void Cell(RectTransform parent, Font font, int size, Color color, float y, float left, float width, float height, string text, TextAnchor anchor)
        {
            // The position is the cell's centre, because the pivot is centred horizontally.
            Text cell = AddText(parent, font, size, color, new Vector2(left + width / 2, y), new Vector2(width, height), anchor, false);
            cell.text = text;
            ShrinkToFit(cell); // fighter names can run long
        }

        private static Text AddText(RectTransform parent, Font font, int size, Color color, Vector2 position, Vector2 sizeDelta, TextAnchor anchor, bool stretch = true)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            // Stretched texts span the parent's width, so a negative sizeDelta.x is an inset.
            // Otherwise the text is a fixed-width box at the parent's horizontal centre.
            rect.anchorMin = new Vector2(stretch ? 0 : 0.5f, 1);
            rect.anchorMax = new Vector2(stretch ? 1 : 0.5f, 1);
            // With the pivot at the top, position.y is the text's top edge below the parent's top,
            // which is how Row and Columns stack rows.
            rect.pivot = new Vector2(0.5f, 1);
            rect.anchoredPosition = position;
            rect.sizeDelta = sizeDelta;
            var text = go.AddComponent<Text>();
            text.font = font;
            text.fontSize = size;
            text.color = color;
            text.alignment = anchor;
            // Overflow is the default for every text; ShrinkToFit switches a text to wrapping
            // afterwards.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            Outline shadow = go.AddComponent<Outline>();
            shadow.effectColor = new Color(0, 0, 0, 0.9f);
            // A one-unit dark outline, offset down and to the right, keeps the text readable on
            // any background.
            shadow.effectDistance = new Vector2(1, -1);
            return text;
        }
    }
}
