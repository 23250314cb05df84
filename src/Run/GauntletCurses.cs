/*
 * Gives every Curse a display name and description, turns player text into a curse, builds wave
 * announcements, and carries the wave's curse set from host to clients. Parsing goes through
 * Simplify, which reduces names, aliases and typed text to lowercase letters so they can be
 * compared directly. Send fixes when Floor is Lava began and writes one packet; the handler set up
 * by RegisterRpc reads it back in the same order and hands it to CurseEffects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValhallaGauntlet.Waves;

namespace ValhallaGauntlet.Run
{
    internal static class GauntletCurses
    {
        /// <summary>
        /// Every enum value in declaration order; parsing, prefix matching and Names walk this
        /// array.
        /// </summary>
        public static readonly Curse[] All = (Curse[])Enum.GetValues(typeof(Curse));

        public static string Name(Curse curse)
        {
            switch (curse)
            {
                case Curse.IceRink: return "Ice Rink";
                case Curse.MoonGravity: return "Moon Gravity";
                case Curse.MusicalChairs: return "Musical Chairs";
                case Curse.GlassCannon: return "Glass Cannon";
                case Curse.FloorIsLava: return "Floor is Lava";
                case Curse.FastHorde: return "Fast Horde";
                case Curse.ArmoredHorde: return "Armored Horde";
                case Curse.ExplosiveHorde: return "Explosive Horde";
                case Curse.VampiricHorde: return "Vampiric Horde";
                // Values not listed here use the enum name, e.g. "Blizzard".
                default: return curse.ToString();
            }
        }

        public static string Blurb(Curse curse)
        {
            switch (curse)
            {
                case Curse.Blizzard: return "a freezing blizzard, so huddle by the braziers";
                case Curse.Rain: return "a downpour that soaks everyone";
                case Curse.Hiccups: return "everyone hiccups at the worst moments";
                case Curse.Drunk: return "everyone's drunk and won't walk where they mean to";
                case Curse.Butterfingers: return "now and then you drop your weapon";
                case Curse.IceRink: return "the floor is ice";
                case Curse.MoonGravity: return "jumps go high and falls are slow";
                case Curse.Yeet: return "every hit sends its target flying";
                case Curse.Delicious: return "one fighter smells delicious and every monster wants a bite";
                // Reads the config each call and rounds, so 14.6 seconds shows as 15.
                case Curse.MusicalChairs: return string.Format("fighters swap places every {0} seconds", Mathf.RoundToInt(GauntletConfig.MusicalChairsSeconds.Value));
                case Curse.Gale: return "a howling wind shoves everyone around the arena";
                case Curse.GlassCannon: return "every hit does double damage, yours and theirs";
                case Curse.Blackout: return "the sun goes out, so take a torch from the table and keep near the braziers";
                case Curse.Mirror: return "the world is mirrored, so left is right";
                case Curse.Vampire: return "your health drains away, and every hit you land heals you";
                case Curse.FloorIsLava: return "now and then the floor turns to lava, so jump, and watch the monsters burn";
                case Curse.FastHorde: return "wave monsters move 30% faster; bosses and summons are exempt";
                case Curse.ArmoredHorde: return "wave monsters take 30% less damage; bosses and summons are exempt";
                case Curse.ExplosiveHorde: return "wave monsters leave a warning ring when killed, then blast nearby fighters; bosses and summons are exempt";
                case Curse.VampiricHorde: return "wave monsters heal for a quarter of direct health damage dealt to fighters; bosses and summons are exempt";
                // Values not listed here have no description.
                default: return "";
            }
        }

        /// <summary>
        /// 1 gives "1 extra treasure"; any other count, zero included, gives the plural.
        /// </summary>
        public static string Treasures(int count) => count == 1 ? "1 extra treasure" : string.Format("{0} extra treasures", count);

        // Curses that only make sense with at least two fighters.
        public static bool NeedsTwo(Curse curse) => curse == Curse.Delicious || curse == Curse.MusicalChairs;

        // Curses that change the weather or the light.
        public static bool IsWeather(Curse curse) => curse == Curse.Blizzard || curse == Curse.Rain || curse == Curse.Blackout;

        /// <summary>
        /// E.g. Ice Rink and Gale give "Ice Rink + Gale".
        /// </summary>
        public static string List(IEnumerable<Curse> curses) => string.Join(" + ", curses.Select(Name).ToArray());

        public static string Announcement(int wave, IList<Curse> curses)
        {
            // E.g. wave 5 with Rain gives "Wave 5 is CURSED: RAIN (a downpour that soaks
            // everyone)!"; several curses are joined with " and ".
            string text = string.Join(" and ", curses.Select(c => Name(c).ToUpperInvariant() + " (" + Blurb(c) + ")").ToArray());
            return string.Format("Wave {0} is CURSED: ", wave) + text + "!";
        }

        /// <summary>
        /// Keys must already be in simplified form, lowercase letters only, because lookups use
        /// Simplify's output.
        /// </summary>
        private static readonly Dictionary<string, Curse> aliases = new Dictionary<string, Curse>
        {
            ["wind"] = Curse.Gale, ["windy"] = Curse.Gale, ["windstorm"] = Curse.Gale,
            ["glass"] = Curse.GlassCannon,
            ["dark"] = Curse.Blackout, ["darkness"] = Curse.Blackout, ["night"] = Curse.Blackout,
            ["mirrored"] = Curse.Mirror,
            ["vampiric"] = Curse.Vampire,
            ["lava"] = Curse.FloorIsLava, ["floor"] = Curse.FloorIsLava,
            ["fast"] = Curse.FastHorde, ["haste"] = Curse.FastHorde,
            ["armored"] = Curse.ArmoredHorde, ["armoured"] = Curse.ArmoredHorde,
            ["explosive"] = Curse.ExplosiveHorde, ["leech"] = Curse.VampiricHorde
        };

        public static bool TryParse(string text, out Curse curse)
        {
            // Matches in this order: exact simplified enum name, then alias, then a prefix that
            // picks out exactly one curse.
            curse = Curse.Blizzard;
            string typed = Simplify(text);
            if (typed.Length == 0) return false;
            foreach (Curse c in All)
                if (Simplify(c.ToString()) == typed) { curse = c; return true; }
            if (aliases.TryGetValue(typed, out curse)) return true;
            // A prefix counts against the enum name or any word of the display name, so "horde"
            // hits all four Horde curses and fails as ambiguous.
            var hits = All.Where(c => Simplify(c.ToString()).StartsWith(typed)
                || Name(c).Split(' ').Any(word => Simplify(word).StartsWith(typed))).ToList();
            if (hits.Count != 1) return false; // unknown, or genuinely ambiguous
            curse = hits[0];
            return true;
        }

        public static bool MeansHarpoon(string text)
        {
            string word = Simplify(text);
            // Punctuation and case are ignored, so "Chained!" counts.
            return word == "chain" || word == "chains" || word == "chained"
                || word == "harpoon" || word == "harpooned";
        }

        /// <summary>
        /// Each listed word is accepted exactly by TryParse.
        /// </summary>
        public static string Names() => string.Join(", ", All.Select(c => Simplify(c.ToString())).ToArray());

        public static MonsterTrait Traits(IEnumerable<Curse> curses) => CurseTraits.From(curses);

        /// <summary>
        /// Null becomes empty; digits, spaces and punctuation are dropped.
        /// </summary>
        private static string Simplify(string text) =>
            new string((text ?? "").Where(char.IsLetter).Select(char.ToLowerInvariant).ToArray());

        public const string CursesRpc = "ValhallaGauntlet_Curses";
        public const float StaleSeconds = 8f;
        private static double lavaStartedAt = double.NegativeInfinity;

        public static void Send(IList<Curse> curses, ZDOID bait, Vector3 arenaCenter)
        {
            if (ZRoutedRpc.instance == null) return;
            // The lava start time survives consecutive sends that include Floor is Lava and resets
            // when a send leaves it out, so every client counts from the same moment; network time
            // is used when ZNet exists, Time.time otherwise.
            if (!curses.Contains(Curse.FloorIsLava)) lavaStartedAt = double.NegativeInfinity;
            else if (double.IsNegativeInfinity(lavaStartedAt)) lavaStartedAt = ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;
            var pkg = new ZPackage();
            // The receiver in RegisterRpc reads these fields in exactly this order.
            pkg.Write(arenaCenter);
            pkg.Write(bait);
            pkg.Write(curses.Count);
            foreach (Curse c in curses) pkg.Write((int)c);
            pkg.Write(lavaStartedAt);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, CursesRpc, pkg);
        }

        public static void RegisterRpc()
        {
            // Clears effects and the lava clock from any earlier session before the handler is
            // registered.
            CurseEffects.Reset();
            lavaStartedAt = double.NegativeInfinity;
            ZRoutedRpc.instance.Register<ZPackage>(CursesRpc, (sender, pkg) =>
            {
                // Packets from anyone but the host are ignored; each int is cast straight to
                // Curse.
                if (!RunSnapshot.FromHost(sender)) return;
                Vector3 arenaCenter = pkg.ReadVector3();
                ZDOID bait = pkg.ReadZDOID();
                int count = pkg.ReadInt();
                var curses = new List<Curse>();
                for (int i = 0; i < count; i++) curses.Add((Curse)pkg.ReadInt());
                double startedAt = pkg.ReadDouble();
                CurseEffects.Receive(curses, bait, arenaCenter, startedAt);
            });
        }
    }
}
