/*
 * The player's hands and eyes for the start program: using the nearest thing by name, swinging at
 * the nearest enemy, clicking a UI button by its label and reading every text on screen. Each goes
 * through the game's own calls (Player.Interact, Humanoid.StartAttack, Button.onClick), so the mod
 * sees what it would see when a player does the same.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValhallaGauntlet.Example
{
    /// <summary>What the player does with the '/' lines.</summary>
    internal static class Hands
    {
        /// <summary>
        /// Walks up to the nearest usable object whose name or hover name holds <paramref name="name"/>,
        /// shows its hover text and presses use (or the alternative use) on it. With nothing usable
        /// of that name, the player walks onto the nearest object of that name instead.
        /// </summary>
        public static void Use(string name, bool alt)
        {
            Player player = Player.m_localPlayer;
            if (!player || name.Length == 0)
            {
                System.Console.WriteLine(player ? "usage: /use [alt] <name>" : "There is no player.");
                return;
            }

            Interactable target = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
                .OfType<Interactable>()
                .Where(i => Holds((MonoBehaviour)i, name))
                .OrderBy(i => Vector3.Distance(((MonoBehaviour)i).transform.position, player.transform.position))
                .FirstOrDefault();
            if (target == null)
            {
                Transform place = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                    .Where(t => t.gameObject.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 && !t.IsChildOf(player.transform))
                    .OrderBy(t => Vector3.Distance(t.position, player.transform.position))
                    .FirstOrDefault();
                if (place)
                {
                    WalkUpTo(player, place.position, 0f);
                }

                System.Console.WriteLine(place ? "Nothing to use on " + place.gameObject.name + "; you stand on it." : "Nothing called '" + name + "' here.");
                return;
            }

            GameObject thing = ((MonoBehaviour)target).gameObject;
            WalkUpTo(player, thing.transform.position, 1.5f);
            if (target is Hoverable hoverable)
            {
                System.Console.WriteLine("[hover] " + hoverable.GetHoverText());
            }

            player.Interact(thing, false, alt);
        }

        /// <summary>Walks the given metres straight ahead.</summary>
        public static void Walk(float metres)
        {
            Player player = Player.m_localPlayer;
            if (player)
            {
                WalkUpTo(player, player.transform.position + player.transform.forward * metres, 0f);
            }
        }

        /// <summary>
        /// Walks up to the nearest living enemy (whose name holds <paramref name="name"/>, if one is
        /// given) and swings the weapon in hand at it.
        /// </summary>
        public static void Attack(string name = "")
        {
            Player player = Player.m_localPlayer;
            if (!player)
            {
                System.Console.WriteLine("There is no player.");
                return;
            }

            Character enemy = Character.GetAllCharacters()
                .Where(c => c != player && !c.IsDead() && !c.IsPlayer() && !c.IsTamed() && BaseAI.IsEnemy(player, c))
                .Where(c => c.GetHoverName().IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(c => Vector3.Distance(c.transform.position, player.transform.position))
                .FirstOrDefault();
            if (!enemy)
            {
                System.Console.WriteLine("No enemy in sight.");
                return;
            }

            WalkUpTo(player, enemy.transform.position, 1.2f);
            player.StartAttack(enemy, false);
        }

        /// <summary>Clicks the first active button whose label holds <paramref name="text"/>.</summary>
        public static void Click(string text)
        {
            Button button = Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
                .FirstOrDefault(b => b.gameObject.activeInHierarchy && b.GetComponentsInChildren<Text>()
                    .Any(t => t.text != null && t.text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0));
            if (!button)
            {
                System.Console.WriteLine("No button labelled '" + text + "' on screen.");
                return;
            }

            button.onClick.Invoke();
        }

        /// <summary>Prints the player's health and stamina, as the game's HUD shows them, and every text on screen now.</summary>
        public static void Screen()
        {
            Player player = Player.m_localPlayer;
            if (player)
            {
                System.Console.WriteLine("[screen] Health " + Mathf.CeilToInt(player.GetHealth()) + " / " + Mathf.CeilToInt(player.GetMaxHealth()) +
                                         "   Stamina " + Mathf.CeilToInt(player.GetStamina()) + " / " + Mathf.CeilToInt(player.GetMaxStamina()));
            }

            foreach (Text text in Object.FindObjectsByType<Text>(FindObjectsSortMode.None))
            {
                if (text.enabled && text.gameObject.activeInHierarchy && !string.IsNullOrWhiteSpace(text.text))
                {
                    System.Console.WriteLine("[screen] " + text.text.Replace("\n", " / "));
                }
            }
        }

        private static bool Holds(MonoBehaviour thing, string name)
        {
            if (!thing.gameObject.activeInHierarchy)
            {
                return false;
            }

            string hoverName = thing is Hoverable h ? h.GetHoverName() : "";
            return thing.gameObject.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   (hoverName ?? "").IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Puts the player <paramref name="reach"/> metres short of a point, facing it.</summary>
        private static void WalkUpTo(Player player, Vector3 point, float reach)
        {
            Vector3 from = player.transform.position;
            Vector3 flat = new Vector3(point.x - from.x, 0f, point.z - from.z);
            if (flat.magnitude > reach)
            {
                Vector3 stand = point - flat.normalized * reach;
                stand.y = ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(stand) : from.y;
                player.transform.position = stand;
            }

            if (flat.sqrMagnitude > 0.0001f)
            {
                player.transform.rotation = Quaternion.LookRotation(flat.normalized);
            }
        }
    }
}
