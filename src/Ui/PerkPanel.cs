/*
 * Runs the between-wave perk picker on the client and the host's entry point for picks. Every
 * frame, Update asks CanPick whether a pick may be spent now, then opens, rebuilds or closes the
 * panel. The panel's cards and the console command both end in Ask, which sends the offer id and
 * the slot to the host. On the host, the RPC handler passes that pair to the run. While the panel
 * is up it holds GUIManager's input block, and Close is the one place that releases it, so every
 * path out of the panel goes through Close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using ValhallaGauntlet;
using ValhallaGauntlet.Arena;
using ValhallaGauntlet.Run;

namespace ValhallaGauntlet.Ui
{
    // The perk picker shown between waves. The perk key opens it while a pick can be spent. The key or Escape closes it, and it closes on its
    // own once no pick can be spent. A pick goes to the host over an RPC. `arena perk` in the console does the same for anyone who'd rather type.
    internal class PerkPanel : MonoBehaviour
    {
        /// <summary>
        /// Registered under this name on every peer, but the handler acts only on the host.
        /// </summary>
        public const string PerkRpc = "ValhallaGauntlet_Perk";

        private const float Width = 980f;
        private const float Height = 490f;
        private const float CardWidth = 295f;
        private const float CardHeight = 260f;
        // How long to wait for the host to confirm a pick before letting the card be clicked again. A lost RPC then costs a second, not the offer.
        private const float PendingSeconds = 3f;
        private static readonly Color Faint = new Color(0.75f, 0.72f, 0.66f);
        private static readonly Color CardColor = new Color(0f, 0f, 0f, 0.35f);

        /// <summary>
        /// Set by Awake, so the static members (IsOpen, CloseNow, the Escape patch) reach whichever
        /// component last woke.
        /// </summary>
        private static PerkPanel instance;

        /// <summary>
        /// The panel's wooden root; null whenever the panel is shut, which is what IsOpen tests.
        /// </summary>
        private GameObject root;
        /// <summary>
        /// Zero means no pick is waiting for an answer; otherwise the Time.time at which the card
        /// buttons come back.
        /// </summary>
        private float pendingUntil;
        /// <summary>
        /// Tracks whether this panel currently holds GUIManager's input block, so each block is
        /// released exactly once.
        /// </summary>
        private bool blocking;
        private readonly List<Button> buttons = new List<Button>();
        /// <summary>
        /// The offer id and pick count the cards were built for, or -1 when nothing is shown;
        /// Update compares them with the HUD to spot a stale panel.
        /// </summary>
        private int shownOffer = -1;
        private int shownPicks = -1;

        public static bool IsOpen =>
            instance && instance.root;

        private void Awake()
        {
            instance = this;
        }

        public static void RegisterRpc()
        {
            // Every peer registers the handler; a client that receives the call ignores it because
            // of the server check below.
            ZRoutedRpc.instance.Register<int, int>(PerkRpc, (sender, offer, slot) =>
            {
                // Only the host with a live run applies a pick, passing the sender so the run
                // knows whose pick it is.
                if (ZNet.instance && ZNet.instance.IsServer() && GauntletRun.Instance)
                    GauntletRun.Instance.OnPerkPick(sender, offer, slot);
            });
        }

        // Ask the host to spend a pick on offer `slot`.
        public static void Ask(int offerId, int slot) =>
            ArenaProps.ToHost(PerkRpc, offerId, slot);

        // With no argument this lists the perks held and on offer. With a number or a perk name it asks for that card.
        public static string Command(string arg)
        {
            var hud = GauntletHud.Current;
            // With no HUD state there is no run to answer about; an empty PerkSteps marks a player
            // who isn't fighting in it.
            if (hud == null)
                return "No run is on near you.";
            if (hud.PerkSteps.Length == 0)
                return "You're not fighting in this run, so you have no perks.";

            // The offer arrives as ints and is cast to Perk, so IndexOf below can match a perk
            // parsed from a name.
            var offer = hud.PerkOffer.Select(p => (Perk)p).ToList();
            if (string.IsNullOrWhiteSpace(arg))
            {
                var status = "Your perks: " + GauntletPerks.List(hud.PerkSteps) + ". " + GauntletPerks.Picks(hud.PerkPicks) + " to spend.";
                if (Player.m_localPlayer)
                    status += string.Format(" Most health {0:0}, stamina {1:0}, eitr {2:0}.",
                        Player.m_localPlayer.GetMaxHealth(), Player.m_localPlayer.GetMaxStamina(), Player.m_localPlayer.GetMaxEitr());
                if (offer.Count == 0)
                    return status;

                // Cards are numbered from 1 for typing, and each shows the step the pick would
                // give: one held step makes the card describe step 2.
                var cards = offer.Select((p, i) =>
                    $"{i + 1}) [{GauntletPerks.TierName(GauntletPerks.Tier(p))}] {GauntletPerks.Title(p, hud.Steps(p) + 1)}: " + GauntletPerks.Effect(p, hud.Steps(p) + 1));
                if (hud.PerkBoosted)
                    status += " This offer is the curse challenge's: a tier better.";
                return $"{status} On offer: {string.Join("; ", cards.ToArray())}. Pick with 'arena perk <1-{offer.Count}>' or [{KeyName}] between waves.";
            }

            // CanPick leaves why null when the player is dead or not in the run, hence the generic
            // fallback.
            if (!CanPick(hud, out var why))
                return why ?? "You can't pick a perk now.";

            // A number is taken as 1-based: "2" becomes slot 1 and "0" becomes -1. Anything that
            // isn't a number starts at -1 and falls through to a name lookup.
            int slot = int.TryParse(arg.Trim(), out int number) ? number - 1 : -1;
            if (slot < 0 && GauntletPerks.TryParse(arg, out var named))
                slot = offer.IndexOf(named);
            if (slot < 0 || slot >= offer.Count)
                return $"Pick 1 to {offer.Count}, or one of: {string.Join(", ", offer.Select(GauntletPerks.Name).ToArray())}.";

            // Sends the current offer id with the slot; the reply text only reports the request
            // and does not wait for the host's answer.
            Ask(hud.PerkOfferId, slot);
            return "Asked for " + GauntletPerks.Title(offer[slot], hud.Steps(offer[slot]) + 1) + ".";
        }

        public static string KeyName =>
            GauntletConfig.PerkKey.Value.ToString();

        // The single answer to "for this run, right now, may this client spend a pick, and if not, why not". The key, the panel's own close and
        // the `perk` command all read it, so no two of them can disagree about when the panel should be up.
        public static bool CanPick(HudState hud, out string why)
        {
            why = null;
            // Checks run in this order: no run, no player or not fighting (no reason given), then
            // no picks, then wrong phase, then nothing left to offer. A dead player also gets
            // false with no reason.
            if (hud == null || !Player.m_localPlayer || hud.PerkSteps.Length == 0) return false;
            if (hud.PerkPicks <= 0) { why = "No perk picks to spend. Every wave you beat earns one."; return false; }
            if (hud.Phase != RunPhase.Intermission) { why = GauntletPerks.Picks(hud.PerkPicks) + " to spend between waves."; return false; }
            if (hud.PerkOfferId == 0 || hud.PerkOffer.Length == 0) { why = "You have every perk you can take."; return false; }
            return !Player.m_localPlayer.IsDead();
        }

        private void Update()
        {
            var hud = GauntletHud.Current;
            bool mayPick = CanPick(hud, out string why);

            // Closing comes first, so a panel whose pick just ran out or whose intermission ended
            // shuts itself on the same frame.
            if (IsOpen && !mayPick) { Close(); return; }

            if (KeyPressed())
            {
                // When the panel can't open, the key shows the reason in the centre of the screen;
                // a null reason shows nothing.
                if (IsOpen) Close();
                else if (mayPick) Open(hud);
                else if (why != null && Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, why);
                return;
            }
            if (!IsOpen) return;

            // The offer or the pick count changing under an open panel rebuilds it, so no card stays up for an offer that is gone.
            if (hud.PerkOfferId != shownOffer || hud.PerkPicks != shownPicks) { Build(hud); return; }

            // A host reply normally changes the pick count or the offer, which triggers the
            // rebuild above and clears pending before this timer is reached.
            if (pendingUntil > 0f && Time.time >= pendingUntil)
                SetPending(false); // The answer went missing: let it be asked for again.
        }

        private void OnDestroy()
        {
            // Releases the input block if the component goes away while the panel is open.
            Close();
        }

        private static bool KeyPressed()
        {
            var key = GauntletConfig.PerkKey.Value;
            // An unbound key never fires. An empty Modifiers list makes All true, so a bare key is
            // enough.
            if (key.MainKey == KeyCode.None || Typing()) return false;
            return ZInput.GetKeyDown(key.MainKey, false)
                   && key.Modifiers.All(m => ZInput.GetKey(m, false));
        }

        private static bool Typing()
        {
            if (Console.IsVisible() || (Chat.instance && Chat.instance.HasFocus()) || TextInput.IsVisible())
                return true;
            // Menus and the inventory suppress the key only while the panel is shut, so the key
            // can still close an open panel; the console, chat and text input always suppress it.
            return !IsOpen && (Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible());
        }

        private void Open(HudState hud)
        {
            Build(hud);
            // Build leaves root null when the front canvas or the font is missing; input is then
            // never blocked, and the next key press tries again.
            if (!root) return;
            if (!blocking) { GUIManager.BlockInput(true); blocking = true; }
        }

        // Shut the panel without leaving its input mode behind.
        public static void CloseNow()
        {
            if (instance) instance.Close();
        }

        private void Close()
        {
            if (root) Destroy(root);
            root = null;
            buttons.Clear();
            // Resetting to -1 keeps an old offer id from ever matching the HUD by chance.
            shownOffer = shownPicks = -1;
            pendingUntil = 0f;
            if (blocking) { GUIManager.BlockInput(false); blocking = false; }
        }

        private void Build(HudState hud)
        {
            // A rebuild replaces every card, and clearing the pending time lets the fresh buttons
            // start clickable.
            if (root) Destroy(root);
            root = null;
            buttons.Clear();
            pendingUntil = 0f;

            // Either missing leaves the panel unbuilt, and IsOpen stays false.
            var panelParent = GUIManager.CustomGUIFront ? GUIManager.CustomGUIFront.transform : null;
            var font = GUIManager.Instance.AveriaSerifBold;
            var heading = GUIManager.Instance.NorseBold ? GUIManager.Instance.NorseBold : font;
            if (!panelParent || !font) return;

            // A fixed wooden panel in the middle of the screen; it goes away when [H] or Escape closes it.
            root = GUIManager.Instance.CreateWoodpanel(panelParent,
                anchorMin: new Vector2(0.5f, 0.5f), anchorMax: new Vector2(0.5f, 0.5f),
                position: new Vector2(0f, 20f), width: Width, height: Height, draggable: false);
            root.name = "ValhallaGauntletPerks";
            var panel = root.transform as RectTransform;
            // Recorded only once the root exists, so Update compares against what is actually on
            // screen.
            shownOffer = hud.PerkOfferId;
            shownPicks = hud.PerkPicks;

            Label(panel, heading, 42, GUIManager.Instance.ValheimOrange, new Vector2(0f, -16f), new Vector2(-40f, 46f), "Choose a perk");
            // A boosted offer is why the tiers below read as they do, so its subtitle says it.
            Label(panel, font, 20, hud.PerkBoosted ? TierColor(PerkTier.Legendary) : GUIManager.Instance.ValheimBeige,
                new Vector2(0f, -66f), new Vector2(-40f, 28f),
                hud.PerkBoosted
                    ? "The curse challenge's pick: every card a tier better! " + GauntletPerks.Picks(hud.PerkPicks) + " to spend."
                    : GauntletPerks.Picks(hud.PerkPicks) + " to spend. Perks last the rest of the run.");

            for (int i = 0; i < hud.PerkOffer.Length && i < GauntletPerks.OfferSize; i++)
            {
                // Cards are centred around x = 0 with a 20-unit gap. With three cards, each step
                // is 295 + 20 = 315, so they land at -315, 0 and 315; two cards land at -157.5 and
                // 157.5.
                float x = (i - (hud.PerkOffer.Length - 1) / 2f) * (CardWidth + 20f);
                Card(panel, font, (Perk)hud.PerkOffer[i], hud, i, x);
            }
            Label(panel, font, 18, Faint, new Vector2(0f, -378f), new Vector2(-60f, 48f), "Your perks: " + GauntletPerks.List(hud.PerkSteps), wrap: true);
            Label(panel, font, 16, Faint, new Vector2(0f, -436f), new Vector2(-40f, 24f), "[" + KeyName + "] or [Esc] to close");
        }

        // The same rarity goes with the same colour on every card that carries it.
        public static Color TierColor(PerkTier tier)
        {
            // Any tier not listed, Common included, gets the neutral grey.
            switch (tier)
            {
                case PerkTier.Rare: return new Color(0.35f, 0.62f, 1f);
                case PerkTier.Epic: return new Color(0.74f, 0.42f, 1f);
                case PerkTier.Legendary: return new Color(1f, 0.72f, 0.18f);
                default: return new Color(0.78f, 0.76f, 0.72f);
            }
        }

        private void Card(RectTransform panel, Font font, Perk perk, HudState hud, int slot, float x)
        {
            var cardObject = new GameObject("Perk", typeof(RectTransform));
            var card = cardObject.transform as RectTransform;
            card.SetParent(panel, false);
            card.anchorMin = card.anchorMax = new Vector2(0.5f, 1f);
            card.pivot = new Vector2(0.5f, 1f);
            card.anchoredPosition = new Vector2(x, -106f);
            card.sizeDelta = new Vector2(CardWidth, CardHeight);
            var background = cardObject.AddComponent<Image>();
            // Common cards keep the panel's own grey; the better tiers tint it, so the grade reads at a glance in the row as well as on the badge.
            var tier = GauntletPerks.Tier(perk);
            var accent = TierColor(tier);
            // Better tiers use their accent at 30% brightness and 0.45 alpha. For Legendary (1,
            // 0.72, 0.18) that gives (0.3, 0.216, 0.054).
            background.color = tier == PerkTier.Common ? CardColor
                                                       : new Color(accent.r * 0.3f, accent.g * 0.3f, accent.b * 0.3f, 0.45f);

            // A line of the grade's colour along the top edge, so a Legendary card is visibly one before its name is read.
            var bandObject = new GameObject("Tier", typeof(RectTransform));
            var band = bandObject.transform as RectTransform;
            band.SetParent(card, false);
            // Stretched across the card's full width at the top, with a height of 5 units.
            band.anchorMin = new Vector2(0f, 1f);
            band.anchorMax = new Vector2(1f, 1f);
            band.pivot = new Vector2(0.5f, 1f);
            band.anchoredPosition = Vector2.zero;
            band.sizeDelta = new Vector2(0f, 5f);
            var bandColour = bandObject.AddComponent<Image>();
            bandColour.color = accent;
            // Neither the band nor the labels catch raycasts, so clicks reach the button.
            bandColour.raycastTarget = false;

            int steps = hud.Steps(perk);
            int next = steps + 1;
            int cap = GauntletPerks.Cap(perk);
            Label(card, font, 15, accent, new Vector2(0f, -9f), new Vector2(-16f, 20f), GauntletPerks.TierName(tier).ToUpperInvariant());
            Label(card, font, 25, tier == PerkTier.Common ? GUIManager.Instance.ValheimOrange : accent, new Vector2(0f, -30f), new Vector2(-16f, 34f), GauntletPerks.Title(perk, next));
            Label(card, font, 19, GUIManager.Instance.ValheimBeige, new Vector2(0f, -68f), new Vector2(-24f, 100f), Capitalize(GauntletPerks.Effect(perk, next)) + ".", wrap: true);
            Label(card, font, 16, Faint, new Vector2(0f, -172f), new Vector2(-16f, 24f),
                steps > 0 ? "You have " + GauntletPerks.Roman(steps) + " of " + GauntletPerks.Roman(cap) : "New · up to " + GauntletPerks.Roman(cap));

            var button = GUIManager.Instance.CreateButton("Take it", card, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 34f), 190f, 44f);
            var clicker = button ? button.GetComponent<Button>() : null;
            // If CreateButton yields no Button, the card is drawn with nothing to click.
            if (!clicker) return;
            // Captured at build time, so a click sends the offer the card was drawn for, not
            // whatever offer is current when it is clicked.
            int offer = hud.PerkOfferId;
            clicker.onClick.AddListener(() => Pick(offer, slot));
            buttons.Add(clicker);
        }

        // Send the pick unless the last one is still waiting on its answer. A missed answer re-enables the buttons on its own after PendingSeconds.
        private void Pick(int offer, int slot)
        {
            // Each pick disables every button until an answer or the timeout, so a double click
            // can't send two requests.
            if (pendingUntil > 0f) return;
            SetPending(true);
            Ask(offer, slot);
        }

        private void SetPending(bool pending)
        {
            // With PendingSeconds at 3, a pick at Time.time 100 re-enables the buttons at 103,
            // unless a rebuild comes first.
            pendingUntil = pending ? Time.time + PendingSeconds : 0f;
            // Destroyed buttons test false and are skipped.
            foreach (var clicker in buttons)
                if (clicker) clicker.interactable = !pending;
        }

        private static string Capitalize(string text) =>
            string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);

        /// <summary>
        /// Each label is anchored to the parent's top edge and stretched to its width. A negative
        /// sizeDelta.x insets both sides equally, so -40 leaves 20 units on each side. Position.y
        /// is the offset down from the top.
        /// </summary>
        private static Text Label(RectTransform parent, Font font, int size, Color color, Vector2 position, Vector2 sizeDelta,
            string content, bool wrap = false)
        {
            var textObject = new GameObject("Text", typeof(RectTransform));
            var rect = textObject.transform as RectTransform;
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = sizeDelta;
            var text = textObject.AddComponent<Text>();
            text.font = font;
            text.fontSize = size;
            text.color = color;
            text.alignment = wrap ? TextAnchor.UpperCenter : TextAnchor.MiddleCenter;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            // Best fit shrinks the text from the requested size down to 10 before it overflows and
            // is truncated.
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 10;
            text.resizeTextMaxSize = size;
            text.raycastTarget = false;
            text.text = content;
            var shadow = textObject.AddComponent<Outline>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
            shadow.effectDistance = new Vector2(1f, -1f);
            return text;
        }

        // Escape closes the open panel before Valheim's menu gets to act on it.
        [HarmonyPatch(typeof(Menu), "Update")]
        private static class EscapeCloses
        {
            /// <summary>
            /// This runs before Menu.Update, so the Escape that closes the panel isn't also taken
            /// by the game menu.
            /// </summary>
            private static bool Prefix()
            {
                if (!IsOpen || !ZInput.GetKeyDown(KeyCode.Escape, false))
                    return true; // Not about this panel: Valheim handles Escape as usual.

                CloseNow();
                // Returning false skips Menu.Update for this frame only.
                return false;
            }
        }
    }
}
